// Stand-in for the Unity engine's physics module: colliders (box, sphere, capsule, and a MeshCollider that stands
// for terrain as a height field), Rigidbody holding position/velocity/flags, PhysicsMaterial, layers, and the
// scene queries (Raycast, SphereCast, CapsuleCast, SphereCastAll, RaycastNonAlloc, OverlapSphere(NonAlloc),
// OverlapCapsule, ComputePenetration) computed geometrically against the colliders in the scene.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum PhysicsMaterialCombine { Average, Minimum, Multiply, Maximum }

    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial() { }
        public PhysicsMaterial(string name) { this.name = name; }
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicsMaterialCombine frictionCombine { get; set; }
        public PhysicsMaterialCombine bounceCombine { get; set; }
    }

    public struct LayerMask
    {
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect",
            "character", "piece", "terrain", "item", "", "", "static_solid", "Default_small", "", "", "", "", "", "", "blocker", "", "", "", "", "vehicle" };
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new() { value = v };
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider?.transform;
    }

    public class Rigidbody : Component
    {
        private Vector3 velocity;
        /// <summary>
        /// MovePosition sets the transform position immediately in this stub, whereas Unity applies
        /// the move during the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 linearVelocity { get => isKinematic ? Vector3.zero : velocity; set => velocity = value; }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public RigidbodyInterpolation interpolation { get; set; }
        public void MovePosition(Vector3 p) => position = p;
    }

    public abstract class Collider : Component
    {
        private bool enabledValue = true;
        public bool enabled { get => enabledValue; set => enabledValue = value; }
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        /// <summary>
        /// Reading material returns the shared instance itself in this stub, unlike Unity, which
        /// gives the collider its own copy of the material on first access.
        /// </summary>
        public PhysicsMaterial material { get => sharedMaterial; set => sharedMaterial = value; }
        public abstract Bounds bounds { get; }
        /// <summary>The point of the collider (surface or inside) nearest to p.</summary>
        public abstract Vector3 ClosestPoint(Vector3 p);
        /// <summary>Distance along a ray (dir normalised) at which a sphere of radius r first touches; false if never.</summary>
        internal virtual bool Sweep(Vector3 origin, Vector3 dir, float r, float maxDistance, out float t, out Vector3 normal)
        {
            // Sphere tracing for convex shapes: the distance to the shape is a safe step along the ray.
            t = 0; normal = -dir;
            Bounds b = bounds;
            b.extents += Vector3.one * (r + 0.01f);
            if (!RayHitsBox(b, origin, dir, maxDistance)) return false;
            for (int i = 0; i < 200; i++)
            {
                Vector3 c = origin + dir * t;
                float gap = DistanceTo(c) - r;
                if (gap <= 1e-3f)
                {
                    if (t > 0f) normal = NormalAt(c);
                    return true;
                }
                t += gap;
                if (t > maxDistance) return false;
            }
            return false;
        }
        private static bool RayHitsBox(Bounds b, Vector3 o, Vector3 d, float maxDistance)
        {
            float tmin = 0f, tmax = maxDistance;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-8f) { if (o[i] < b.min[i] || o[i] > b.max[i]) return false; continue; }
                float t1 = (b.min[i] - o[i]) / d[i], t2 = (b.max[i] - o[i]) / d[i];
                tmin = Mathf.Max(tmin, Mathf.Min(t1, t2));
                tmax = Mathf.Min(tmax, Mathf.Max(t1, t2));
                if (tmin > tmax) return false;
            }
            return true;
        }
        internal float DistanceTo(Vector3 p) => (ClosestPoint(p) - p).magnitude;
        internal virtual Vector3 NormalAt(Vector3 p)
        {
            Vector3 d = p - ClosestPoint(p);
            return d.sqrMagnitude > 1e-10f ? d.normalized : (p - bounds.center).normalized;
        }
        /// <summary>The collider's surface point nearest to p, with p possibly inside.</summary>
        internal virtual Vector3 SurfacePoint(Vector3 p, out bool inside) { inside = false; return ClosestPoint(p); }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        private Vector3 HalfWorld => Vector3.Scale(size, Abs(transform.lossyScale)) * 0.5f;
        private static Vector3 Abs(Vector3 v) => new(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
        private Vector3 CenterWorld => transform.TransformPoint(center);
        private Vector3 ToLocal(Vector3 p) => Quaternion.Inverse(transform.rotation) * (p - CenterWorld);
        private Vector3 ToWorld(Vector3 l) => CenterWorld + transform.rotation * l;
        public override Bounds bounds
        {
            get
            {
                var b = new Bounds(CenterWorld, Vector3.zero);
                Vector3 h = HalfWorld;
                for (int i = 0; i < 8; i++) b.Encapsulate(ToWorld(new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z)));
                return b;
            }
        }
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 l = ToLocal(p), h = HalfWorld;
            return ToWorld(new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z)));
        }
        internal override Vector3 NormalAt(Vector3 p)
        {
            Vector3 l = ToLocal(p), h = HalfWorld;
            Vector3 q = new(l.x / Mathf.Max(h.x, 1e-4f), l.y / Mathf.Max(h.y, 1e-4f), l.z / Mathf.Max(h.z, 1e-4f));
            Vector3 outside = new(Mathf.Max(0, Mathf.Abs(l.x) - h.x) * Mathf.Sign(l.x), Mathf.Max(0, Mathf.Abs(l.y) - h.y) * Mathf.Sign(l.y), Mathf.Max(0, Mathf.Abs(l.z) - h.z) * Mathf.Sign(l.z));
            Vector3 n = outside.sqrMagnitude > 1e-10f ? outside.normalized
                : Mathf.Abs(q.x) >= Mathf.Abs(q.y) && Mathf.Abs(q.x) >= Mathf.Abs(q.z) ? new Vector3(Mathf.Sign(q.x), 0, 0)
                : Mathf.Abs(q.y) >= Mathf.Abs(q.z) ? new Vector3(0, Mathf.Sign(q.y), 0) : new Vector3(0, 0, Mathf.Sign(q.z));
            return (transform.rotation * n).normalized;
        }
        internal override Vector3 SurfacePoint(Vector3 p, out bool inside)
        {
            Vector3 l = ToLocal(p), h = HalfWorld;
            inside = Mathf.Abs(l.x) <= h.x && Mathf.Abs(l.y) <= h.y && Mathf.Abs(l.z) <= h.z;
            if (!inside) return ClosestPoint(p);
            float dx = h.x - Mathf.Abs(l.x), dy = h.y - Mathf.Abs(l.y), dz = h.z - Mathf.Abs(l.z);
            if (dx <= dy && dx <= dz) l.x = h.x * Mathf.Sign(l.x); else if (dy <= dz) l.y = h.y * Mathf.Sign(l.y); else l.z = h.z * Mathf.Sign(l.z);
            return ToWorld(l);
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        private float WorldRadius { get { Vector3 s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); } }
        public override Bounds bounds => new(transform.TransformPoint(center), Vector3.one * WorldRadius * 2f);
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 c = transform.TransformPoint(center), d = p - c;
            return d.magnitude <= WorldRadius ? p : c + d.normalized * WorldRadius;
        }
        internal override Vector3 SurfacePoint(Vector3 p, out bool inside)
        {
            Vector3 c = transform.TransformPoint(center), d = p - c;
            inside = d.magnitude < WorldRadius;
            return c + (d.sqrMagnitude > 1e-10f ? d.normalized : Vector3.up) * WorldRadius;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>Axis: 0 = x, 1 = y, 2 = z.</summary>
        public int direction { get; set; } = 1;
        /// <summary>
        /// The scale used for the radius always comes from x and z, whatever the direction is.
        /// Unity instead uses the two scale axes perpendicular to the capsule's direction, so an x
        /// or z capsule can get a different radius here.
        /// </summary>
        internal float WorldRadius { get { Vector3 s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z)); } }
        internal void Segment(out Vector3 a, out Vector3 b) => Segment(transform.position, transform.rotation, out a, out b);
        internal void Segment(Vector3 pos, Quaternion rot, out Vector3 a, out Vector3 b)
        {
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            Vector3 s = transform.lossyScale;
            float half = Mathf.Max(0f, height * Mathf.Abs(direction == 0 ? s.x : direction == 2 ? s.z : s.y) * 0.5f - WorldRadius);
            Vector3 c = pos + rot * Vector3.Scale(s, center);
            a = c + rot * axis * half;
            b = c - rot * axis * half;
        }
        public override Bounds bounds
        {
            get
            {
                Segment(out Vector3 a, out Vector3 b);
                var bo = new Bounds(a, Vector3.one * WorldRadius * 2f);
                bo.Encapsulate(new Bounds(b, Vector3.one * WorldRadius * 2f));
                return bo;
            }
        }
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Segment(out Vector3 a, out Vector3 b);
            Vector3 s = Physics.ClosestOnSegment(a, b, p), d = p - s;
            return d.magnitude <= WorldRadius ? p : s + d.normalized * WorldRadius;
        }
        internal override Vector3 SurfacePoint(Vector3 p, out bool inside)
        {
            Segment(out Vector3 a, out Vector3 b);
            Vector3 s = Physics.ClosestOnSegment(a, b, p), d = p - s;
            inside = d.magnitude < WorldRadius;
            return s + (d.sqrMagnitude > 1e-10f ? d.normalized : Vector3.forward) * WorldRadius;
        }
    }

    /// <summary>Stands for a terrain mesh: a height field (world x, z -> world height) given by its owner.</summary>
    public class MeshCollider : Collider
    {
        public Func<float, float, float> HeightField;
        public float Size = 1000f;
        public override Bounds bounds
        {
            get
            {
                Vector3 c = transform.position;
                var b = new Bounds(new Vector3(c.x, Height(c.x, c.z), c.z), new Vector3(Size, 1f, Size));
                for (int i = 0; i < 4; i++) b.Encapsulate(new Vector3(c.x + ((i & 1) == 0 ? -Size : Size) / 2, Height(c.x + ((i & 1) == 0 ? -Size : Size) / 2, c.z + ((i & 2) == 0 ? -Size : Size) / 2), c.z + ((i & 2) == 0 ? -Size : Size) / 2));
                return b;
            }
        }
        private float Height(float x, float z) => HeightField?.Invoke(x, z) ?? transform.position.y;
        private bool Covers(Vector3 p) { Vector3 c = transform.position; return Mathf.Abs(p.x - c.x) <= Size / 2 && Mathf.Abs(p.z - c.z) <= Size / 2; }
        internal Vector3 Normal(float x, float z)
        {
            const float e = 0.05f;
            float dx = Height(x + e, z) - Height(x - e, z), dz = Height(x, z + e) - Height(x, z - e);
            return new Vector3(-dx, 2f * e, -dz).normalized;
        }
        public override Vector3 ClosestPoint(Vector3 p)
        {
            float h = Height(p.x, p.z);
            if (p.y <= h) return p;
            // Nearest point on the surface: walk from the point straight below along the slope normal.
            Vector3 q = new(p.x, h, p.z);
            for (int i = 0; i < 4; i++)
            {
                Vector3 n = Normal(q.x, q.z);
                Vector3 proj = p - n * Vector3.Dot(p - q, n);
                q = new Vector3(proj.x, Height(proj.x, proj.z), proj.z);
            }
            return q;
        }
        internal override Vector3 NormalAt(Vector3 p) => Normal(p.x, p.z);
        internal override Vector3 SurfacePoint(Vector3 p, out bool inside)
        {
            inside = p.y < Height(p.x, p.z);
            return inside ? new Vector3(p.x, Height(p.x, p.z), p.z) : ClosestPoint(p);
        }
        internal override bool Sweep(Vector3 origin, Vector3 dir, float r, float maxDistance, out float t, out Vector3 normal)
        {
            t = 0; normal = Vector3.up;
            if (!Covers(origin) && !Covers(origin + dir * maxDistance)) return false;
            // The sphere touches when its centre is within r of the surface, measured along the surface normal.
            float Gap(Vector3 c) { float h = Height(c.x, c.z); return (c.y - h) * Normal(c.x, c.z).y - r; }
            if (Gap(origin) <= 0f) { normal = -dir; return true; }
            // Sphere tracing: the gap along the surface normal is a safe step (exact for a plane).
            for (int i = 0; i < 400; i++)
            {
                Vector3 c = origin + dir * t;
                float gap = Gap(c);
                if (gap <= 1e-3f)
                {
                    normal = Normal(c.x, c.z);
                    return true;
                }
                t += Mathf.Max(gap, 0.01f);
                if (t > maxDistance) return false;
            }
            return false;
        }
    }

    public static class Physics
    {
        public const int AllLayers = -1;
        public const int DefaultRaycastLayers = ~(1 << 2);
        public static Vector3 gravity { get; set; } = new(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len = ab.sqrMagnitude;
            return len < 1e-10f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }

        private static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (GameObject go in EngineLoop.AllGameObjects())
            {
                if (go.destroyed || (layerMask & (1 << go.layer)) == 0 || !go.activeInHierarchy) continue;
                foreach (Component comp in go.components)
                    if (comp is Collider c && !c.destroyed && c.enabled && (triggers || !c.isTrigger))
                        yield return c;
            }
        }

        /// <summary>
        /// All hits of a sphere (r = 0: a ray) swept from each of the given centres along dir. Rays pass through
        /// colliders they start inside; casts report them at distance 0, point zero.
        /// </summary>
        private static List<RaycastHit> SweepAll(Vector3[] origins, float r, Vector3 dir, float maxDistance, int layerMask, QueryTriggerInteraction q, bool initialOverlaps = true)
        {
            var hits = new List<RaycastHit>();
            dir = dir.normalized;
            // Casts here stop at 10000 units even when a larger or infinite distance is passed.
            // Unity applies no such limit.
            if (float.IsInfinity(maxDistance) || maxDistance > 10000f) maxDistance = 10000f;
            foreach (Collider c in Colliders(layerMask, q))
            {
                bool found = false;
                RaycastHit best = default;
                foreach (Vector3 o in origins)
                {
                    if (!c.Sweep(o, dir, r, maxDistance, out float t, out Vector3 n) || (t == 0f && !initialOverlaps)) continue;
                    if (found && t >= best.distance) continue;
                    found = true;
                    Vector3 centre = o + dir * t;
                    best = new RaycastHit { collider = c, distance = t, normal = n, point = t == 0f ? Vector3.zero : centre - n * r };
                    if (r == 0f) best.point = centre;
                }
                if (found) hits.Add(best);
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        private static bool First(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        private static Vector3[] CapsuleCentres(Vector3 p1, Vector3 p2)
        {
            const int n = 5;
            var pts = new Vector3[n];
            for (int i = 0; i < n; i++) pts[i] = Vector3.Lerp(p1, p2, i / (float)(n - 1));
            return pts;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(SweepAll(new[] { origin }, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = SweepAll(new[] { origin }, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false);
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }
        /// <summary>
        /// SphereCast reports a collider the sphere already overlaps at the origin as a hit at
        /// distance 0 here. Unity's SphereCast skips such colliders and only SphereCastAll returns
        /// them.
        /// </summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(SweepAll(new[] { origin }, radius, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SweepAll(new[] { origin }, radius, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        /// <summary>
        /// The capsule is swept as five spheres spaced along point1 to point2, so the swept shape
        /// only approximates Unity's exact capsule. Like SphereCast here, initial overlaps are also
        /// reported at distance 0, which Unity's CapsuleCast does not do.
        /// </summary>
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(SweepAll(CapsuleCentres(point1, point2), radius, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Colliders(layerMask, queryTriggerInteraction).Where(c => c.DistanceTo(position) <= radius).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Collider[] found = OverlapSphere(position, radius, layerMask, queryTriggerInteraction);
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }
        /// <summary>
        /// Overlap is tested for five spheres spaced along the segment rather than the exact
        /// capsule. A collider that reaches only between two of those spheres is missed here,
        /// though Unity would report it.
        /// </summary>
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3[] centres = CapsuleCentres(point0, point1);
            return Colliders(layerMask, queryTriggerInteraction).Where(c => centres.Any(p => c.DistanceTo(p) <= radius)).ToArray();
        }

        /// <summary>The smallest move (direction * distance) that takes colliderA, placed at positionA/rotationA, out of colliderB.</summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            // Any colliderA that is not a CapsuleCollider gives false in this stub. Unity computes
            // penetration for other collider shapes as well. The depth is sampled at nine points
            // along the capsule, so it is an estimate.
            if (colliderA is not CapsuleCollider cap) return false;
            // colliderB is taken where it stands in the scene; positionB/rotationB are its own pose.
            cap.Segment(positionA, rotationA, out Vector3 a, out Vector3 b);
            float r = cap.WorldRadius;
            float bestDepth = 0f;
            Vector3 bestDir = Vector3.zero;
            for (int i = 0; i <= 8; i++)
            {
                Vector3 p = Vector3.Lerp(a, b, i / 8f);
                Vector3 s = colliderB.SurfacePoint(p, out bool inside);
                Vector3 d = p - s;
                float depth;
                Vector3 dir;
                if (inside) { dir = (s - p).sqrMagnitude > 1e-10f ? (s - p).normalized : colliderB.NormalAt(p); depth = (s - p).magnitude + r; }
                else { if (d.magnitude >= r) continue; dir = d.sqrMagnitude > 1e-10f ? d.normalized : colliderB.NormalAt(p); depth = r - d.magnitude; }
                if (depth > bestDepth) { bestDepth = depth; bestDir = dir; }
            }
            if (bestDepth <= 0f) return false;
            direction = bestDir;
            distance = bestDepth;
            return true;
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        /// <summary>
        /// Reading material returns the shared material itself here. Unity instead creates and
        /// assigns a per-renderer copy on first access.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        /// <summary>
        /// Bounds here are a box at the transform position sized by lossyScale, ignoring any mesh.
        /// Unity derives renderer bounds from the rendered geometry.
        /// </summary>
        public Bounds bounds => new(transform.position, transform.lossyScale);
        public Bounds localBounds { get; set; } = new(Vector3.zero, Vector3.one);
    }
    public class MeshRenderer : Renderer { }
    public class MeshFilter : Component { }
}
