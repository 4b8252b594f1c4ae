using QuasaVik.Gameplay.Match;
using UnityEngine;

namespace QuasaVik.Client.Presentation
{
    /// <summary>
    /// Draws the closing zone's edge.
    ///
    /// The simulation shrinks the play area in steps, so the mesh follows
    /// <see cref="ZoneRadiusSmoother"/>: the play area still sets the real boundary, and the wall eases
    /// toward it.
    ///
    /// The wall GameObject and its mesh are built by this component and destroyed with it.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ZoneBoundaryPresenter : MonoBehaviour
    {
        /// <summary>Prism segments around the circle.</summary>
        public const int Segments = 96;

        /// <summary>How many times the wall's texture repeats around the circumference.</summary>
        public const float StripeRepeats = 32f;

        /// <summary>Height of the wall above the play area's center.</summary>
        public const float WallHeight = 24f;

        /// <summary>How far the wall reaches below the play area's center.</summary>
        public const float WallDepth = 4f;

        /// <summary>Lower bound on the scaled mesh's radius, so a shrinking radius never gives the wall
        /// a zero scale.</summary>
        public const float MinWallRadius = 0.05f;

        [SerializeField]
        [Tooltip("Generated unlit translucent wall material.")]
        private Material material;

        private Transform m_Wall;
        private MeshRenderer m_Renderer;
        private Mesh m_Mesh;
        private ZoneRadiusSmoother m_Smoother;
        /// <summary>
        /// -1 is never a valid shown radius, so the first visible frame always passes the change
        /// check.
        /// </summary>
        private float m_ShownRadius = -1f;
        private bool m_Visible;
        private Vector3 m_ShownCenter;

        public static bool ShouldShow(bool isSpawned, bool hasPlayArea, float radius)
        {
            // Zero radius is allowed and still shows the wall at MinWallRadius; negative and
            // infinite radii hide it.
            return isSpawned && hasPlayArea && radius >= 0f && !float.IsInfinity(radius);
        }

        /// <summary>The gate the presenter runs every frame, as one call: the live match object, its
        /// play area when that is usable, and the radius the wall should be drawn at.</summary>
        public static bool TryReadPlayArea(MatchControllerBase match, out Vector3 center, out float radius)
        {
            center = Vector3.zero;
            radius = 0f;
            var hasMatch = match != null && match.IsSpawned;
            // TryGetPlayArea is only called when the match is spawned; otherwise center and radius
            // keep their zero defaults.
            var hasArea = hasMatch && match.TryGetPlayArea(out center, out radius);
            return ShouldShow(hasMatch, hasArea, radius);
        }

        /// <summary>A prism ring in local space: unit radius, top edge at y=+1, divided into
        /// <paramref name="segments"/> quads, with UV u running 0..StripeRepeats around the
        /// circle and v 0 at the bottom / 1 at the top. Normals point radially outward.</summary>
        public static Mesh BuildWallMesh(int segments)
        {
            // Fewer than three segments cannot enclose an area.
            segments = Mathf.Max(3, segments);
            // One extra vertex column repeats angle 0 at u=1, so the texture seam has its own UVs
            // and does not wrap back to 0.
            var ring = segments + 1;
            var vertices = new Vector3[ring * 2];
            var normals = new Vector3[ring * 2];
            var uvs = new Vector2[ring * 2];
            // Two triangles of three indices per quad.
            var triangles = new int[segments * 6];

            for (var i = 0; i < ring; i++)
            {
                var u = (float)i / segments;
                var angle = u * Mathf.PI * 2f;
                var direction = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                vertices[i * 2] = direction;
                // The top edge sits one unit up; the transform's Y scale stretches it to the full
                // wall height.
                vertices[i * 2 + 1] = direction + Vector3.up;
                normals[i * 2] = direction;
                normals[i * 2 + 1] = direction;
                uvs[i * 2] = new Vector2(u * StripeRepeats, 0f);
                uvs[i * 2 + 1] = new Vector2(u * StripeRepeats, 1f);
            }

            for (var i = 0; i < segments; i++)
            {
                var b = i * 2;
                var t = i * 6;
                // The winding puts the front face toward the outward normal; changing the order
                // flips which side is culled.
                triangles[t + 0] = b;
                triangles[t + 1] = b + 1;
                triangles[t + 2] = b + 3;
                triangles[t + 3] = b;
                triangles[t + 4] = b + 3;
                triangles[t + 5] = b + 2;
            }

            var mesh = new Mesh { name = "ZoneBoundaryWall" };
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = uvs;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
            return mesh;
        }

        private void Awake()
        {
            // With nothing to draw, the component disables itself so Update never touches the
            // unbuilt wall.
            if (!ClientContext.ShouldPresent || material == null)
            {
                enabled = false;
                return;
            }

            m_Mesh = BuildWallMesh(Segments);
            var wall = new GameObject("ZoneWall");
            wall.transform.SetParent(transform, false);
            wall.AddComponent<MeshFilter>().sharedMesh = m_Mesh;
            m_Renderer = wall.AddComponent<MeshRenderer>();
            m_Renderer.sharedMaterial = material;
            m_Renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            m_Renderer.receiveShadows = false;
            m_Renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            m_Renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            // The wall is repositioned by rescaling; this keeps it out of motion-vector effects.
            m_Renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            // Starts hidden until Update finds a usable play area.
            m_Renderer.enabled = false;
            m_Wall = wall.transform;
        }

        private void Update()
        {
            if (!TryReadPlayArea(MatchControllerBase.Active, out var center, out var radius))
            {
                Hide();
                return;
            }

            // Time.deltaTime is scaled, so the easing pauses when time scale is zero.
            var shown = m_Smoother.Step(radius, Time.deltaTime);
            // Exact float comparison is enough: the transform is only rewritten when the eased
            // radius or center changed at all.
            if (shown != m_ShownRadius || center != m_ShownCenter)
            {
                m_ShownRadius = shown;
                m_ShownCenter = center;
                // The mesh bottom is at local y=0, so lowering by WallDepth and scaling Y by
                // WallHeight+WallDepth spans from WallDepth below the center to WallHeight above
                // it.
                m_Wall.SetPositionAndRotation(
                    new Vector3(center.x, center.y - WallDepth, center.z),
                    Quaternion.identity);
                var scaledRadius = Mathf.Max(shown, MinWallRadius);
                m_Wall.localScale = new Vector3(scaledRadius, WallHeight + WallDepth, scaledRadius);
            }

            if (!m_Visible)
            {
                m_Visible = true;
                m_Renderer.enabled = true;
            }
        }

        private void OnDisable()
        {
            // Also resets the smoother, so re-enabling snaps to the current radius instead of
            // easing from an old one.
            Hide();
        }

        private void OnDestroy()
        {
            if (m_Mesh != null)
            {
                // Meshes created in code are not freed with the GameObject and must be destroyed
                // explicitly.
                Destroy(m_Mesh);
                m_Mesh = null;
            }
        }

        private void Hide()
        {
            // Reset makes the next visible frame snap to the real radius rather than ease in from
            // a stale one.
            m_Smoother.Reset();
            m_ShownRadius = -1f;
            if (m_Visible)
            {
                m_Visible = false;
                if (m_Renderer != null)
                {
                    m_Renderer.enabled = false;
                }
            }
        }
    }
}
