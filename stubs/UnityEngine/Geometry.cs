// Stand-in for UnityEngine's geometry structs: Bounds, Rect and Matrix4x4 (the transform matrices).
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Bounds
    {
        Vector3 m_Center;
        Vector3 m_Extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            m_Center = center;
            m_Extents = size * 0.5f;
        }

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 extents { get => m_Extents; set => m_Extents = value; }
        public Vector3 size { get => m_Extents * 2f; set => m_Extents = value * 0.5f; }
        public Vector3 min => m_Center - m_Extents;
        public Vector3 max => m_Center + m_Extents;

        public bool Contains(Vector3 point)
        {
            Vector3 lo = min, hi = max;
            return point.x >= lo.x && point.x <= hi.x && point.y >= lo.y && point.y <= hi.y && point.z >= lo.z && point.z <= hi.z;
        }

        public Vector3 ClosestPoint(Vector3 point)
        {
            Vector3 lo = min, hi = max;
            return new Vector3(Mathf.Clamp(point.x, lo.x, hi.x), Mathf.Clamp(point.y, lo.y, hi.y), Mathf.Clamp(point.z, lo.z, hi.z));
        }

        public void Encapsulate(Vector3 point) => SetMinMax(Min(min, point), Max(max, point));

        public void Encapsulate(Bounds bounds)
        {
            Encapsulate(bounds.min);
            Encapsulate(bounds.max);
        }

        void SetMinMax(Vector3 lo, Vector3 hi)
        {
            m_Extents = (hi - lo) * 0.5f;
            m_Center = lo + m_Extents;
        }

        static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
    }

    [Serializable]
    public struct Rect
    {
        float m_X;
        float m_Y;
        float m_Width;
        float m_Height;

        public Rect(float x, float y, float width, float height)
        {
            m_X = x;
            m_Y = y;
            m_Width = width;
            m_Height = height;
        }

        public float x { get => m_X; set => m_X = value; }
        public float y { get => m_Y; set => m_Y = value; }
        public float width { get => m_Width; set => m_Width = value; }
        public float height { get => m_Height; set => m_Height = value; }
        public Vector2 size => new Vector2(m_Width, m_Height);
        public Vector2 center => new Vector2(m_X + m_Width * 0.5f, m_Y + m_Height * 0.5f);
        /// <summary>
        /// The min and max here are sorted, so a negative width still gives xMin at or below xMax.
        /// Unity's xMin is always x and its xMax is x plus width. For example, x 10 with width -4
        /// gives 6 and 10 here, but 10 and 6 in Unity.
        /// </summary>
        public float xMin => Math.Min(m_X, m_X + m_Width);
        public float xMax => Math.Max(m_X, m_X + m_Width);
        public float yMin => Math.Min(m_Y, m_Y + m_Height);
        public float yMax => Math.Max(m_Y, m_Y + m_Height);
    }

    // Row-major 4x4 matrix; only what the transform matrices need.
    public struct Matrix4x4
    {
        float[] m_M;

        float this[int row, int col]
        {
            // A default Matrix4x4 has no array, so it reads as the identity. In Unity a default
            // matrix is all zeros.
            get => m_M == null ? (row == col ? 1f : 0f) : m_M[row * 4 + col];
            set
            {
                if (m_M == null) m_M = new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
                m_M[row * 4 + col] = value;
            }
        }

        internal static Matrix4x4 TRS(Vector3 t, Quaternion q, Vector3 s)
        {
            Vector3 ax = q * new Vector3(s.x, 0f, 0f), ay = q * new Vector3(0f, s.y, 0f), az = q * new Vector3(0f, 0f, s.z);
            var m = new Matrix4x4 { m_M = new float[16] };
            m[0, 0] = ax.x; m[0, 1] = ay.x; m[0, 2] = az.x; m[0, 3] = t.x;
            m[1, 0] = ax.y; m[1, 1] = ay.y; m[1, 2] = az.y; m[1, 3] = t.y;
            m[2, 0] = ax.z; m[2, 1] = ay.z; m[2, 2] = az.z; m[2, 3] = t.z;
            m[3, 3] = 1f;
            return m;
        }

        // Inverse of TRS(t, q, s): S^-1 * R^-1 * T^-1.
        internal static Matrix4x4 InverseTRS(Vector3 t, Quaternion q, Vector3 s)
        {
            Vector3 inv = new Vector3(s.x != 0f ? 1f / s.x : 0f, s.y != 0f ? 1f / s.y : 0f, s.z != 0f ? 1f / s.z : 0f);
            Quaternion qi = Quaternion.Inverse(q);
            Vector3 rx = qi * Vector3.right, ry = qi * Vector3.up, rz = qi * Vector3.forward;
            var m = new Matrix4x4 { m_M = new float[16] };
            m[0, 0] = rx.x * inv.x; m[0, 1] = ry.x * inv.x; m[0, 2] = rz.x * inv.x;
            m[1, 0] = rx.y * inv.y; m[1, 1] = ry.y * inv.y; m[1, 2] = rz.y * inv.y;
            m[2, 0] = rx.z * inv.z; m[2, 1] = ry.z * inv.z; m[2, 2] = rz.z * inv.z;
            Vector3 tt = m.MultiplyVector(-t);
            m[0, 3] = tt.x; m[1, 3] = tt.y; m[2, 3] = tt.z;
            m[3, 3] = 1f;
            return m;
        }

        internal Vector3 MultiplyVector(Vector3 v) => new Vector3(
            this[0, 0] * v.x + this[0, 1] * v.y + this[0, 2] * v.z,
            this[1, 0] * v.x + this[1, 1] * v.y + this[1, 2] * v.z,
            this[2, 0] * v.x + this[2, 1] * v.y + this[2, 2] * v.z);

        public Vector3 MultiplyPoint3x4(Vector3 point) => MultiplyVector(point) + new Vector3(this[0, 3], this[1, 3], this[2, 3]);

        public static Matrix4x4 operator *(Matrix4x4 lhs, Matrix4x4 rhs)
        {
            var m = new Matrix4x4 { m_M = new float[16] };
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    m[r, c] = lhs[r, 0] * rhs[0, c] + lhs[r, 1] * rhs[1, c] + lhs[r, 2] * rhs[2, c] + lhs[r, 3] * rhs[3, c];
            return m;
        }
    }
}
