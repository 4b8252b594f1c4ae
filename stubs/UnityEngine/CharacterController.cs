// Stand-in for UnityEngine.CharacterController: an upright capsule moved by Move with collision sliding against the
// collision world, reporting CollisionFlags (Below = standing on something).
using System;

namespace UnityEngine
{
    [Flags]
    public enum CollisionFlags
    {
        None = 0,
        Sides = 1,
        Above = 2,
        Below = 4,
    }

    public class CharacterController : Collider
    {
        Vector3 m_Center;
        float m_Radius = 0.5f;
        float m_Height = 2f;
        float m_SlopeLimit = 45f;
        float m_StepOffset = 0.3f;
        float m_SkinWidth = 0.08f;
        float m_MinMoveDistance = 0.001f;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }
        public float height { get => m_Height; set => m_Height = value; }
        public float slopeLimit { get => m_SlopeLimit; set => m_SlopeLimit = value; }
        public float stepOffset { get => m_StepOffset; set => m_StepOffset = value; }
        public float skinWidth { get => m_SkinWidth; set => m_SkinWidth = value; }
        public float minMoveDistance { get => m_MinMoveDistance; set => m_MinMoveDistance = value; }

        internal override bool HasShape => true;

        void Segment(Vector3 position, out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            r = m_Radius * MaxAbs(s.x, s.z);
            float half = Math.Max(Math.Abs(m_Height * s.y) * 0.5f - r, 0f);
            Vector3 c = position + transform.rotation * Vector3.Scale(m_Center, s);
            a = c - Vector3.up * half;
            b = c + Vector3.up * half;
        }

        internal override Vector3 Closest(Vector3 p)
        {
            Segment(transform.position, out Vector3 a, out Vector3 b, out float r);
            return Shapes.ClosestOnCapsule(a, b, r, p);
        }

        internal override Bounds WorldBounds()
        {
            Segment(transform.position, out Vector3 a, out Vector3 b, out float r);
            return Shapes.CapsuleBounds(a, b, r);
        }

        internal override bool Cast(Vector3 origin, Vector3 dir, float radius, out float t)
        {
            Segment(transform.position, out Vector3 a, out Vector3 b, out float r);
            return Shapes.RayCapsule(origin, dir, a, b, r + radius, out t);
        }

        // Moves the horizontal part of the motion first, then the vertical part, each in steps no longer than half the
        // radius. After each step the capsule is pushed out of what it overlaps: walkable ground (up to slopeLimit) and
        // ledges up to stepOffset lift it, walls and steeper ground push it sideways, ceilings push it down; the rest of
        // the step loses its part into those surfaces, so the capsule slides along them.
        public CollisionFlags Move(Vector3 motion)
        {
            if (!IsLive || motion.magnitude < m_MinMoveDistance) return CollisionFlags.None;
            CollisionFlags flags = CollisionFlags.None;
            Vector3 position = transform.position;
            position = Sweep(position, new Vector3(motion.x, 0f, motion.z), true, ref flags);
            position = Sweep(position, new Vector3(0f, motion.y, 0f), false, ref flags);
            transform.position = position;
            return flags;
        }

        Vector3 Sweep(Vector3 position, Vector3 motion, bool horizontal, ref CollisionFlags flags)
        {
            float length = motion.magnitude;
            if (length < 1E-07f) return position;
            Segment(position, out Vector3 _, out Vector3 _, out float r);
            int steps = Mathf.Clamp(Mathf.CeilToInt(length / Math.Max(r * 0.5f, 0.01f)), 1, 64);
            Vector3 step = motion / steps;
            float walkable = Mathf.Cos(m_SlopeLimit * Mathf.Deg2Rad);
            for (int i = 0; i < steps; i++)
            {
                position += step;
                for (int pass = 0; pass < 4; pass++)
                {
                    bool pushed = false;
                    foreach (Collider other in Physics.Live())
                    {
                        if (other == (object)this || other.isTrigger || Physics.Ignored(this, other)) continue;
                        if (!Penetration(other, position, out Vector3 normal, out float depth, out Vector3 contact)) continue;
                        Segment(position, out Vector3 a, out Vector3 b, out float _);
                        bool below = contact.y < a.y - 1E-04f, above = contact.y > b.y + 1E-04f;
                        Vector3 flat = new Vector3(normal.x, 0f, normal.z);
                        if (below && normal.y >= walkable)
                        {
                            position += Vector3.up * (depth / normal.y);
                            if (!horizontal && step.y < 0f) step.y = 0f;
                            flags |= CollisionFlags.Below;
                        }
                        else if (below && horizontal && contact.y - (a.y - r) <= m_StepOffset)
                        {
                            // A ledge low enough to step onto: rise until the lower sphere clears its edge.
                            Vector3 across = new Vector3(contact.x - a.x, 0f, contact.z - a.z);
                            float lift = contact.y - a.y + (float)Math.Sqrt(Math.Max(r * r - across.sqrMagnitude, 0f));
                            position += Vector3.up * Mathf.Clamp(lift, 0f, m_StepOffset + r);
                            flags |= CollisionFlags.Below;
                        }
                        else
                        {
                            // Walls and too-steep ground hold the capsule back sideways while it moves across; falling onto
                            // steep ground it is pushed along the surface normal and slides down.
                            if (horizontal && !above && flat.sqrMagnitude > 1E-08f)
                            {
                                float cos = Math.Max(Vector3.Dot(normal, flat.normalized), 0.05f);
                                depth = Math.Min(depth / cos, r);
                                normal = flat.normalized;
                            }
                            position += normal * depth;
                            float into = Vector3.Dot(step, normal);
                            if (into < 0f) step -= normal * into;
                            flags |= above ? CollisionFlags.Above : CollisionFlags.Sides;
                        }
                        pushed = true;
                    }
                    if (!pushed) break;
                }
            }
            return position;
        }

        // How far and along which normal the capsule at position must move to leave other; contact is the touching point.
        bool Penetration(Collider other, Vector3 position, out Vector3 normal, out float depth, out Vector3 contact)
        {
            Segment(position, out Vector3 a, out Vector3 b, out float r);
            normal = Vector3.zero;
            depth = 0f;
            Vector3 onSegment, onOther;
            float otherRadius = 0f;
            switch (other)
            {
                case CapsuleCollider capsule:
                    capsule.Segment(out Vector3 ca, out Vector3 cb, out otherRadius);
                    Shapes.ClosestSegmentSegment(a, b, ca, cb, out onSegment, out onOther);
                    break;
                case CharacterController controller:
                    controller.Segment(controller.transform.position, out Vector3 pa, out Vector3 pb, out otherRadius);
                    Shapes.ClosestSegmentSegment(a, b, pa, pb, out onSegment, out onOther);
                    break;
                case BoxCollider box:
                    return BoxPenetration(box.WorldBox, a, b, r, out normal, out depth, out contact);
                default:
                    {
                        // Convex shapes: alternate nearest points between the segment and the shape.
                        onSegment = Shapes.ClosestOnSegment(a, b, other.WorldBounds().center);
                        onOther = other.Closest(onSegment);
                        for (int i = 0; i < 4; i++)
                        {
                            onSegment = Shapes.ClosestOnSegment(a, b, onOther);
                            onOther = other.Closest(onSegment);
                        }
                        break;
                    }
            }
            Vector3 d = onSegment - onOther;
            float dist = d.magnitude;
            contact = onOther + (dist > 1E-06f ? d / dist * otherRadius : Vector3.zero);
            if (dist >= r + otherRadius) return false;
            normal = dist > 1E-06f ? d / dist : Vector3.up;
            depth = r + otherRadius - dist;
            return depth > 1E-05f;
        }

        static bool BoxPenetration(Shapes.Box box, Vector3 a, Vector3 b, float r, out Vector3 normal, out float depth, out Vector3 contact)
        {
            Vector3 onSegment = Shapes.ClosestOnSegment(a, b, box.Closest((a + b) * 0.5f));
            Vector3 onBox = box.Closest(onSegment);
            for (int i = 0; i < 4; i++)
            {
                onSegment = Shapes.ClosestOnSegment(a, b, onBox);
                onBox = box.Closest(onSegment);
            }
            Vector3 d = onSegment - onBox;
            float dist = d.magnitude;
            if (dist > 1E-06f)
            {
                contact = onBox;
                normal = d / dist;
                depth = r - dist;
                return depth > 1E-05f;
            }
            // The axis itself is inside the box: leave through the nearest face.
            normal = box.NearestFaceNormal(onSegment, out float inside);
            depth = inside + r;
            contact = onSegment + normal * inside;
            return true;
        }
    }
}
