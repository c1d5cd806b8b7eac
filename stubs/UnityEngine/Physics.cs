// Stand-in for Unity's physics (UnityEngine): colliders, rigidbodies, bounds and ray/capsule queries; shapes are axis-aligned and ignore rotation.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Every query walks all live colliders, which register themselves when constructed. Nothing is
    /// simulated, so colliders and bodies move only when their transforms are set.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct Bounds
    {
        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public class Collider : Component
    {
        static readonly List<Collider> All = new List<Collider>();
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        internal Collider() { All.Add(this); }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        /// <summary>World axis-aligned box.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        /// <summary>Ray entry (direction normalized); a ray starting inside does not hit.</summary>
        internal virtual bool Cast(Vector3 o, Vector3 d, out float t, out Vector3 n) => CastBox(bounds, o, d, out t, out n);
        /// <summary>Distance from a point to the shape (0 inside).</summary>
        internal virtual float Distance(Vector3 p)
        {
            Bounds b = bounds;
            Vector3 lo = b.min, hi = b.max;
            return new Vector3(Math.Max(0f, Math.Max(lo.x - p.x, p.x - hi.x)), Math.Max(0f, Math.Max(lo.y - p.y, p.y - hi.y)), Math.Max(0f, Math.Max(lo.z - p.z, p.z - hi.z))).magnitude;
        }

        /// <summary>Live colliders passing the layer mask and trigger rule; prunes destroyed ones.</summary>
        internal static List<Collider> Live(int layerMask, QueryTriggerInteraction q)
        {
            All.RemoveAll(c => c == null);
            // UseGlobal is handled as Collide here, which matches Unity only while
            // Physics.queriesHitTriggers keeps its default of true.
            return All.FindAll(c => c.enabled && c.gameObject != null && c.gameObject.activeInHierarchy
                && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));
        }

        internal static float Get(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
        internal static Vector3 With(Vector3 v, int i, float f) { if (i == 0) v.x = f; else if (i == 1) v.y = f; else v.z = f; return v; }
        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));

        // Slab test; the normal is the entered face's axis.
        internal static bool CastBox(Bounds b, Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            Vector3 lo = b.min, hi = b.max;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = -1;
            t = 0f; n = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                float oi = Get(o, i), di = Get(d, i), l = Get(lo, i), h = Get(hi, i);
                if (Math.Abs(di) < 1e-9f)
                {
                    if (oi < l || oi > h) return false;
                    continue;
                }
                float t1 = (l - oi) / di, t2 = (h - oi) / di;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > enter) { enter = t1; axis = i; }
                if (t2 < exit) exit = t2;
            }
            if (axis < 0 || enter < 0f || enter > exit) return false;
            t = enter;
            n = With(Vector3.zero, axis, Get(d, axis) > 0f ? -1f : 1f);
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Abs(Vector3.Scale(size, transform.lossyScale)));
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        Vector3 WorldCenter => transform.TransformPoint(center);
        float WorldRadius
        {
            get { Vector3 s = Abs(transform.lossyScale); return radius * Math.Max(s.x, Math.Max(s.y, s.z)); }
        }
        public override Bounds bounds => new Bounds(WorldCenter, Vector3.one * (2f * WorldRadius));
        internal override float Distance(Vector3 p) => Math.Max(0f, Vector3.Distance(p, WorldCenter) - WorldRadius);
        internal override bool Cast(Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            Vector3 c = WorldCenter, m = o - c;
            float r = WorldRadius, b = Vector3.Dot(m, d), k = Vector3.Dot(m, m) - r * r;
            t = 0f; n = Vector3.zero;
            // Starting inside, or outside and pointing away: no hit.
            if (k < 0f || b > 0f || b * b - k < 0f || r <= 0f) return false;
            t = -b - (float)Math.Sqrt(b * b - k);
            n = (o + d * t - c) / r;
            return true;
        }
    }

    /// <summary>Treated as its axis-aligned box.</summary>
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        public override Bounds bounds
        {
            get
            {
                Vector3 s = Abs(transform.lossyScale);
                int a = Mathf.Clamp(direction, 0, 2);
                float r = radius * (a == 0 ? Math.Max(s.y, s.z) : a == 1 ? Math.Max(s.x, s.z) : Math.Max(s.x, s.y));
                float half = Math.Max(height * Get(s, a) * 0.5f, r);
                return new Bounds(transform.TransformPoint(center), With(new Vector3(r, r, r), a, half) * 2f);
            }
        }
    }

    /// <summary>
    /// Only stores its flags and applies no gravity, forces or velocity, unlike Unity, so a
    /// non-kinematic body stays where its transform puts it.
    /// </summary>
    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool found = false;
            foreach (RaycastHit h in RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
                if (!found || h.distance < hitInfo.distance) { hitInfo = h; found = true; }
            return found;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            float len = direction.magnitude;
            if (len < 1e-6f) return hits.ToArray();
            Vector3 d = direction / len;
            foreach (Collider c in Collider.Live(layerMask, queryTriggerInteraction))
                if (c.Cast(origin, d, out float t, out Vector3 n) && t <= maxDistance)
                    hits.Add(new RaycastHit { point = origin + d * t, normal = n, distance = t, collider = c });
            return hits.ToArray();
        }

        /// <summary>True when any collider lies within radius of the segment start..end.</summary>
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            foreach (Collider c in Collider.Live(layerMask, queryTriggerInteraction))
            {
                // Distance to a convex shape is convex along the segment: ternary search.
                float lo = 0f, hi = 1f;
                if (c.Distance(start) <= radius || c.Distance(end) <= radius) return true;
                for (int i = 0; i < 40; i++)
                {
                    float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                    float f1 = c.Distance(Vector3.Lerp(start, end, m1)), f2 = c.Distance(Vector3.Lerp(start, end, m2));
                    if (f1 <= radius || f2 <= radius) return true;
                    if (f1 < f2) hi = m2; else lo = m1;
                }
            }
            return false;
        }
    }
}
