// Stand-in for UnityEngine's physics: a small collision world of box, sphere, capsule and character-controller
// colliders placed by their transforms, with layers, triggers, raycasts and sphere casts.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2,
    }

    public struct LayerMask
    {
        int m_Mask;

        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }

        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal float m_Distance;

        public Collider collider => m_Collider;
        public Vector3 point => m_Point;
        public Vector3 normal => m_Normal;
        public float distance
        {
            get => m_Distance;
            set => m_Distance = value;
        }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
    }

    public class Collider : Component
    {
        bool m_Enabled = true;
        bool m_IsTrigger;

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        public bool isTrigger
        {
            get => m_IsTrigger;
            set => m_IsTrigger = value;
        }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>
        /// The bounds are computed even when the collider is disabled or its object is inactive.
        /// Unity returns an empty bounding box in those cases.
        /// </summary>
        public Bounds bounds => WorldBounds();

        // The point of the collider nearest to position (position itself when inside).
        public Vector3 ClosestPoint(Vector3 position) => Closest(position);

        internal bool IsLive => !m_Destroyed && m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy;

        internal virtual bool HasShape => false;
        internal virtual Vector3 Closest(Vector3 p) => p;
        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);

        // First time t in [0, maxDistance] at which a sphere of the given radius moving from origin along dir touches
        // the shape; radius 0 is a ray. Starting inside does not count.
        internal virtual bool Cast(Vector3 origin, Vector3 dir, float radius, out float t) { t = 0f; return false; }

        internal static float MaxAbs(float a, float b) => Math.Max(Math.Abs(a), Math.Abs(b));
    }

    public class SphereCollider : Collider
    {
        Vector3 m_Center;
        float m_Radius = 0.5f;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }

        internal override bool HasShape => true;
        Vector3 WorldCenter => transform.TransformPoint(m_Center);

        float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return m_Radius * MaxAbs(MaxAbs(s.x, s.y), s.z);
            }
        }

        internal override Vector3 Closest(Vector3 p) => Shapes.ClosestOnSphere(WorldCenter, WorldRadius, p);
        internal override Bounds WorldBounds() => new Bounds(WorldCenter, Vector3.one * (2f * WorldRadius));
        internal override bool Cast(Vector3 origin, Vector3 dir, float radius, out float t) => Shapes.RaySphere(origin, dir, WorldCenter, WorldRadius + radius, out t);
    }

    public class CapsuleCollider : Collider
    {
        Vector3 m_Center;
        float m_Radius = 0.5f;
        float m_Height = 2f;
        int m_Direction = 1;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }
        public float height { get => m_Height; set => m_Height = value; }
        public int direction { get => m_Direction; set => m_Direction = value; }

        internal override bool HasShape => true;

        internal void Segment(out Vector3 a, out Vector3 b, out float r) =>
            Shapes.CapsuleSegment(transform, m_Center, m_Radius, m_Height, m_Direction, out a, out b, out r);

        internal override Vector3 Closest(Vector3 p)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            return Shapes.ClosestOnCapsule(a, b, r, p);
        }

        internal override Bounds WorldBounds()
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            return Shapes.CapsuleBounds(a, b, r);
        }

        internal override bool Cast(Vector3 origin, Vector3 dir, float radius, out float t)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            return Shapes.RayCapsule(origin, dir, a, b, r + radius, out t);
        }
    }

    public class BoxCollider : Collider
    {
        Vector3 m_Center;
        Vector3 m_Size = Vector3.one;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Size; set => m_Size = value; }

        internal override bool HasShape => true;

        internal Shapes.Box WorldBox
        {
            get
            {
                Vector3 s = transform.lossyScale;
                var half = new Vector3(Math.Abs(m_Size.x * s.x), Math.Abs(m_Size.y * s.y), Math.Abs(m_Size.z * s.z)) * 0.5f;
                return new Shapes.Box(transform.TransformPoint(m_Center), transform.rotation, half);
            }
        }

        internal override Vector3 Closest(Vector3 p) => WorldBox.Closest(p);
        internal override Bounds WorldBounds() => WorldBox.Bounds();
        internal override bool Cast(Vector3 origin, Vector3 dir, float radius, out float t) => WorldBox.Cast(origin, dir, radius, out t);
    }

    // Without geometry of its own a mesh collider stands for the bounds of the mesh on its object.
    public class MeshCollider : Collider
    {
        /// <summary>
        /// The stub stores convex but never reads it. A mesh collider queries as the rotated bounds
        /// box of its mesh either way, while Unity uses the mesh triangles or their convex hull.
        /// </summary>
        public bool convex { get; set; }

        Shapes.Box? WorldBox
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return null;
                Bounds b = mesh.bounds;
                Vector3 s = transform.lossyScale;
                Vector3 half = Vector3.Scale(b.extents, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)));
                return new Shapes.Box(transform.TransformPoint(b.center), transform.rotation, half);
            }
        }

        internal override bool HasShape => WorldBox.HasValue;
        internal override Vector3 Closest(Vector3 p) => WorldBox?.Closest(p) ?? p;
        internal override Bounds WorldBounds() => WorldBox?.Bounds() ?? base.WorldBounds();

        internal override bool Cast(Vector3 origin, Vector3 dir, float radius, out float t)
        {
            t = 0f;
            Shapes.Box? box = WorldBox;
            return box.HasValue && box.Value.Cast(origin, dir, radius, out t);
        }
    }

    public static class Physics
    {
        const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;

        static readonly List<Collider> s_Colliders = new List<Collider>();
        static readonly HashSet<(Collider, Collider)> s_Ignored = new HashSet<(Collider, Collider)>();
        static readonly List<RaycastHit> s_Hits = new List<RaycastHit>();

        /// <summary>
        /// Trigger colliders always count under QueryTriggerInteraction.UseGlobal here, because
        /// this is a fixed true. In Unity, Physics.queriesHitTriggers is a settable property whose
        /// default is true.
        /// </summary>
        static bool queriesHitTriggers => true;

        internal static void Register(Collider c) => s_Colliders.Add(c);

        internal static void Unregister(Collider c)
        {
            s_Colliders.Remove(c);
            s_Ignored.RemoveWhere(p => p.Item1 == (object)c || p.Item2 == (object)c);
        }

        // Colliders that take part in queries now.
        internal static IEnumerable<Collider> Live()
        {
            foreach (Collider c in s_Colliders.ToArray())
            {
                if (c.IsLive && c.HasShape) yield return c;
            }
        }

        static (Collider, Collider) Pair(Collider a, Collider b) => a.GetInstanceID() < b.GetInstanceID() ? (a, b) : (b, a);

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (collider1 == null || collider2 == null) return;
            if (ignore) s_Ignored.Add(Pair(collider1, collider2));
            else s_Ignored.Remove(Pair(collider1, collider2));
        }

        internal static bool Ignored(Collider a, Collider b) => s_Ignored.Contains(Pair(a, b));

        // Transforms are read when a query runs, so there is nothing to push.
        public static void SyncTransforms() { }

        static bool Accepts(Collider c, int layerMask, QueryTriggerInteraction triggers)
        {
            if ((layerMask & (1 << c.gameObject.layer)) == 0) return false;
            if (!c.isTrigger) return true;
            return triggers == QueryTriggerInteraction.Collide || (triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
        }

        // All hits of a ray (radius 0) or a sphere cast, nearest first. A sphere that starts overlapping a collider hits it
        // at distance 0 with point zero and normal against the direction; a ray starting inside a collider ignores it.
        static void Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            s_Hits.Clear();
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero) return;
            foreach (Collider c in Live())
            {
                if (!Accepts(c, layerMask, triggers)) continue;
                Vector3 near = c.Closest(origin);
                if (radius > 0f && (near - origin).sqrMagnitude <= radius * radius)
                {
                    s_Hits.Add(new RaycastHit { m_Collider = c, m_Distance = 0f, m_Point = Vector3.zero, m_Normal = -dir });
                    continue;
                }
                if (radius <= 0f && near == origin) continue;
                if (!c.Cast(origin, dir, radius, out float t) || t > maxDistance) continue;
                Vector3 center = origin + dir * t;
                Vector3 surface = c.Closest(center);
                Vector3 normal = (center - surface).normalized;
                if (normal == Vector3.zero) normal = -dir;
                s_Hits.Add(new RaycastHit { m_Collider = c, m_Distance = t, m_Point = radius > 0f ? surface : center, m_Normal = normal });
            }
            s_Hits.Sort((a, b) => a.m_Distance.CompareTo(b.m_Distance));
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = s_Hits.Count > 0 ? s_Hits[0] : default;
            return s_Hits.Count > 0;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);
            return CopyHits(results);
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Cast(origin, Math.Max(radius, 0f), direction, maxDistance, layerMask, queryTriggerInteraction);
            return CopyHits(results);
        }

        /// <summary>
        /// Results come out nearest first because Cast sorts them by distance. Unity's NonAlloc
        /// queries make no promise about the order of the array.
        /// </summary>
        static int CopyHits(RaycastHit[] results)
        {
            int n = Math.Min(results.Length, s_Hits.Count);
            for (int i = 0; i < n; i++) results[i] = s_Hits[i];
            return n;
        }
    }

    // Geometry of the collider shapes, in world space.
    internal static class Shapes
    {
        internal readonly struct Box
        {
            readonly Vector3 m_Center;
            readonly Quaternion m_Rotation;
            readonly Vector3 m_Half;

            public Box(Vector3 center, Quaternion rotation, Vector3 half)
            {
                m_Center = center;
                m_Rotation = rotation;
                m_Half = half;
            }

            Vector3 ToLocal(Vector3 p) => Quaternion.Inverse(m_Rotation) * (p - m_Center);
            Vector3 ToWorld(Vector3 p) => m_Center + m_Rotation * p;

            public Vector3 Closest(Vector3 p)
            {
                Vector3 l = ToLocal(p);
                return ToWorld(new Vector3(Mathf.Clamp(l.x, -m_Half.x, m_Half.x), Mathf.Clamp(l.y, -m_Half.y, m_Half.y), Mathf.Clamp(l.z, -m_Half.z, m_Half.z)));
            }

            public bool Contains(Vector3 p)
            {
                Vector3 l = ToLocal(p);
                return Math.Abs(l.x) <= m_Half.x && Math.Abs(l.y) <= m_Half.y && Math.Abs(l.z) <= m_Half.z;
            }

            // Exit direction and depth for a point inside: the nearest face.
            public Vector3 NearestFaceNormal(Vector3 p, out float depth)
            {
                Vector3 l = ToLocal(p);
                int axis = 0;
                depth = float.MaxValue;
                for (int i = 0; i < 3; i++)
                {
                    float d = m_Half[i] - Math.Abs(l[i]);
                    if (d < depth)
                    {
                        depth = d;
                        axis = i;
                    }
                }
                Vector3 n = Vector3.zero;
                n[axis] = l[axis] >= 0f ? 1f : -1f;
                return m_Rotation * n;
            }

            public Bounds Bounds()
            {
                var b = new Bounds(m_Center, Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    b.Encapsulate(ToWorld(new Vector3((i & 1) == 0 ? -m_Half.x : m_Half.x, (i & 2) == 0 ? -m_Half.y : m_Half.y, (i & 4) == 0 ? -m_Half.z : m_Half.z)));
                }
                return b;
            }

            // A box swept by a sphere is the union of the box grown along each axis and the capsules around its edges.
            public bool Cast(Vector3 origin, Vector3 dir, float radius, out float t)
            {
                Vector3 o = ToLocal(origin), d = Quaternion.Inverse(m_Rotation) * dir;
                bool hit = false;
                t = float.MaxValue;
                if (radius <= 0f) return Slab(o, d, m_Half, out t);
                for (int axis = 0; axis < 3; axis++)
                {
                    Vector3 h = m_Half;
                    h[axis] += radius;
                    if (Slab(o, d, h, out float ta) && ta < t)
                    {
                        t = ta;
                        hit = true;
                    }
                }
                for (int axis = 0; axis < 3; axis++)
                {
                    int u = (axis + 1) % 3, v = (axis + 2) % 3;
                    for (int corner = 0; corner < 4; corner++)
                    {
                        Vector3 a = Vector3.zero;
                        a[u] = (corner & 1) == 0 ? -m_Half[u] : m_Half[u];
                        a[v] = (corner & 2) == 0 ? -m_Half[v] : m_Half[v];
                        Vector3 b = a;
                        a[axis] = -m_Half[axis];
                        b[axis] = m_Half[axis];
                        if (RayCapsule(o, d, a, b, radius, out float tc) && tc < t)
                        {
                            t = tc;
                            hit = true;
                        }
                    }
                }
                return hit;
            }

            static bool Slab(Vector3 o, Vector3 d, Vector3 half, out float t)
            {
                float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
                t = 0f;
                for (int i = 0; i < 3; i++)
                {
                    if (Math.Abs(d[i]) < 1E-12f)
                    {
                        if (o[i] < -half[i] || o[i] > half[i]) return false;
                        continue;
                    }
                    float t1 = (-half[i] - o[i]) / d[i], t2 = (half[i] - o[i]) / d[i];
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    tMin = Math.Max(tMin, t1);
                    tMax = Math.Min(tMax, t2);
                    if (tMin > tMax) return false;
                }
                if (tMin < 0f) return false;
                t = tMin;
                return true;
            }
        }

        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len = Vector3.Dot(ab, ab);
            if (len < 1E-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }

        // Closest points between segments p1-q1 and p2-q2.
        internal static void ClosestSegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float s, t;
            if (a <= 1E-12f && e <= 1E-12f)
            {
                s = t = 0f;
            }
            else if (a <= 1E-12f)
            {
                s = 0f;
                t = Mathf.Clamp01(f / e);
            }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= 1E-12f)
                {
                    t = 0f;
                    s = Mathf.Clamp01(-c / a);
                }
                else
                {
                    float b = Vector3.Dot(d1, d2), denom = a * e - b * b;
                    s = denom != 0f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f)
                    {
                        t = 0f;
                        s = Mathf.Clamp01(-c / a);
                    }
                    else if (t > 1f)
                    {
                        t = 1f;
                        s = Mathf.Clamp01((b - c) / a);
                    }
                }
            }
            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
        }

        internal static Vector3 ClosestOnSphere(Vector3 c, float r, Vector3 p)
        {
            Vector3 d = p - c;
            return d.sqrMagnitude <= r * r ? p : c + d.normalized * r;
        }

        internal static Vector3 ClosestOnCapsule(Vector3 a, Vector3 b, float r, Vector3 p) => ClosestOnSphere(ClosestOnSegment(a, b, p), r, p);

        internal static Bounds CapsuleBounds(Vector3 a, Vector3 b, float r)
        {
            var bounds = new Bounds(a, Vector3.one * (2f * r));
            bounds.Encapsulate(new Bounds(b, Vector3.one * (2f * r)));
            return bounds;
        }

        // Axis segment and radius of a capsule (direction 0 = X, 1 = Y, 2 = Z) placed by its transform.
        internal static void CapsuleSegment(Transform t, Vector3 center, float radius, float height, int direction, out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = t.lossyScale;
            int u = (direction + 1) % 3, v = (direction + 2) % 3;
            r = radius * Collider.MaxAbs(s[u], s[v]);
            float half = Math.Max(Math.Abs(height * s[direction]) * 0.5f - r, 0f);
            Vector3 axis = Vector3.zero;
            axis[direction] = 1f;
            Vector3 c = t.TransformPoint(center);
            Vector3 w = t.rotation * axis;
            a = c - w * half;
            b = c + w * half;
        }

        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            t = 0f;
            Vector3 oc = o - c;
            float b = Vector3.Dot(oc, d), cc = Vector3.Dot(oc, oc) - r * r;
            float h = b * b - cc;
            if (h < 0f) return false;
            t = -b - (float)Math.Sqrt(h);
            return t >= 0f;
        }

        internal static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t)
        {
            t = 0f;
            Vector3 ba = b - a, oa = o - a;
            float baba = Vector3.Dot(ba, ba);
            if (baba < 1E-12f) return RaySphere(o, d, a, r, out t);
            float bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa), rdoa = Vector3.Dot(d, oa), oaoa = Vector3.Dot(oa, oa);
            float k2 = baba - bard * bard, k1 = baba * rdoa - baoa * bard, k0 = baba * oaoa - baoa * baoa - r * r * baba;
            if (k2 > 1E-9f)
            {
                float h = k1 * k1 - k2 * k0;
                if (h < 0f) return false;
                float tc = (-k1 - (float)Math.Sqrt(h)) / k2;
                float y = baoa + tc * bard;
                if (y > 0f && y < baba)
                {
                    t = tc;
                    return tc >= 0f;
                }
            }
            bool hitA = RaySphere(o, d, a, r, out float ta), hitB = RaySphere(o, d, b, r, out float tb);
            if (!hitA && !hitB) return false;
            t = !hitA ? tb : !hitB ? ta : Math.Min(ta, tb);
            return true;
        }
    }
}
