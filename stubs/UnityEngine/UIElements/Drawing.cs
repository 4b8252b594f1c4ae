// Stand-in for UI Toolkit's custom drawing (UnityEngine.UIElements): MeshGenerationContext, Painter2D and
// MeshWriteData keep what is given and draw nothing (presentation has no output); RuntimePanelUtils projects a
// world point into panel space through the camera's transform.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum LineCap
    {
        Butt = 0,
        Round = 1,
    }

    public enum LineJoin
    {
        Miter = 0,
        Round = 2,
    }

    public enum ArcDirection
    {
        Clockwise = 0,
    }

    public enum FillRule
    {
        NonZero = 0,
    }

    public struct Vertex
    {
        public static readonly float nearZ = -1f;

        public Vector3 position;
        public Color32 tint;
    }

    public class MeshWriteData
    {
        readonly Vertex[] m_Vertices;
        readonly ushort[] m_Indices;
        int m_NextVertex;
        int m_NextIndex;

        internal MeshWriteData(int vertexCount, int indexCount)
        {
            m_Vertices = new Vertex[vertexCount];
            m_Indices = new ushort[indexCount];
        }

        public void SetNextVertex(Vertex vertex) => m_Vertices[m_NextVertex++] = vertex;

        public void SetNextIndex(ushort index) => m_Indices[m_NextIndex++] = index;
    }

    public class Painter2D : IDisposable
    {
        readonly List<Vector2> m_Path = new List<Vector2>();

        public Color fillColor { get; set; } = Color.white;
        public Color strokeColor { get; set; } = Color.black;
        public LineCap lineCap { get; set; }
        public LineJoin lineJoin { get; set; }
        public float lineWidth { get; set; } = 1f;

        public void BeginPath() => m_Path.Clear();

        public void MoveTo(Vector2 pos) => m_Path.Add(pos);

        public void LineTo(Vector2 pos) => m_Path.Add(pos);

        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise)
        {
            // Only the end point of the arc joins the path, and the start angle and direction are
            // ignored; Unity's Arc adds the whole arc from the start angle to the end angle.
            float a = endAngle.ToDegrees() * Mathf.Deg2Rad;
            m_Path.Add(new Vector2(center.x + radius * Mathf.Cos(a), center.y + radius * Mathf.Sin(a)));
        }

        public void ClosePath()
        {
            if (m_Path.Count > 0) m_Path.Add(m_Path[0]);
        }

        public void Stroke()
        {
        }

        public void Fill(FillRule fillRule = FillRule.NonZero)
        {
        }

        public void Dispose()
        {
        }
    }

    public class MeshGenerationContext
    {
        internal MeshGenerationContext(VisualElement element)
        {
            visualElement = element;
            painter2D = new Painter2D();
        }

        public VisualElement visualElement { get; }
        public Painter2D painter2D { get; }

        public MeshWriteData Allocate(int vertexCount, int indexCount, Texture texture = null) => new MeshWriteData(vertexCount, indexCount);
    }

    public static class RuntimePanelUtils
    {
        /// <summary>
        /// The projection uses this fixed vertical field of view instead of the camera's own
        /// settings, unlike Unity, which projects through the camera itself.
        /// </summary>
        const float k_VerticalFieldOfView = 60f;

        // A pinhole projection from the camera's position and rotation, in panel pixels (y down).
        public static Vector2 CameraTransformWorldToPanel(IPanel panel, Vector3 worldPosition, Camera camera)
        {
            Rect screen = panel.visualTree.worldBound;
            Transform t = camera.transform;
            Vector3 local = Quaternion.Inverse(t.rotation) * (worldPosition - t.position);
            float focal = screen.height * 0.5f / (float)Math.Tan(k_VerticalFieldOfView * 0.5f * Mathf.Deg2Rad);
            float depth = Math.Abs(local.z) < 1e-5f ? 1e-5f : local.z;
            return new Vector2(screen.width * 0.5f + local.x * focal / depth, screen.height * 0.5f - local.y * focal / depth);
        }
    }
}
