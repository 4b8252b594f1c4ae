/*
 * Draws a top-down minimap disc and keeps it in step with the match each frame. Bind resolves the
 * host elements and hooks three paint callbacks: DrawMap on the canvas, DrawTeammates on a child
 * layer it creates, and DrawMarker on the marker. Each Tick reads the layout and the play area,
 * picks a world frame through MinimapProjection.ChooseFrame and hides the root when there is none.
 * It then caches the frame and zone, requesting a canvas repaint only when they change, and moves
 * and rotates the marker through style writes. The paint callbacks only read the cached fields, so
 * Tick must run before they show anything, and Bind must run before Tick does anything.
 */
using System.Collections.Generic;
using QuasaVik.Client.Presentation;
using QuasaVik.Gameplay.Match;
using QuasaVik.Gameplay.Player;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuasaVik.Client.UI
{
    /// <summary>
    /// In-match minimap: a disc seen from above with the island, the pips of the layout's landmarks,
    /// the play ring, teammate dots and the local player's heading marker. The disc, pips, ring and
    /// rim are painted in one painter2D pass on the canvas; teammate dots are painted on their own
    /// child layer.
    ///
    /// The marker is a child <see cref="VisualElement"/> that is translated and rotated, and its style
    /// is only rewritten when it moved or turned past an epsilon.
    ///
    /// Frame policy: a <see cref="MatchLayout"/> with a known extent draws sea and island; otherwise
    /// <see cref="MinimapProjection.ChooseFrame"/> picks the frame from the play area and the subject;
    /// with no frame the minimap is hidden.
    /// </summary>
    public sealed class HudMinimap
    {
        /// <summary>
        /// Zone radius is keyed as a fraction of the frame radius in 1/256 steps, so a shrinking
        /// ring repaints the canvas only when the rounded key changes. For example, a zone radius
        /// of 75 in a frame of radius 300 gives key 64.
        /// </summary>
        public const int ZoneQuantization = 256;

        private const float RimWidth = 2f;
        private const float PipRadius = 4.5f;
        private const float MarkerRimInset = 7f;
        private const float RimArrowInset = 2f;
        private const float RimArrowLength = 10f;
        private const float RimArrowHalfWidth = 6f;
        private const float ZoneRingWidth = 2.5f;
        private const int RingSegments = 96;
        /// <summary>
        /// The marker compares each axis against this value. Teammate dots compare their squared
        /// offset change against it, which means a move of 0.5 px.
        /// </summary>
        private const float MoveEpsilonPixels = 0.25f;
        private const float TurnEpsilonDegrees = 0.5f;
        private const string MarkerRimClass = "minimap-player--rim";
        private const float TeammateRadius = 4f;
        private const float TeammateMoveEpsilonPixels = 0.5f;
        public const string TeammatesLayerName = "minimap-teammates";

        /// <summary>
        /// Filled from the current layout by ReadLayout and projected to pips on every canvas
        /// repaint.
        /// </summary>
        private readonly List<MapLandmark> m_Landmarks = new List<MapLandmark>(16);
        /// <summary>
        /// The dot offsets last handed to DrawTeammates, in pixels from the disc center. It is
        /// replaced only when a fresh pass differs.
        /// </summary>
        private readonly List<Vector2> m_TeammateDots = new List<Vector2>(4);
        /// <summary>
        /// Collected anew on each UpdateTeammates, then compared index by index with
        /// m_TeammateDots.
        /// </summary>
        private readonly List<Vector2> m_TeammateScratch = new List<Vector2>(4);

        private VisualElement m_Root;
        private VisualElement m_Canvas;
        private VisualElement m_Marker;
        private VisualElement m_TeammateLayer;
        private MatchLayout m_Layout;

        /// <summary>
        /// Cached from the layout whenever ReadLayout sees a different layout reference.
        /// </summary>
        private bool m_HasLayoutFrame;
        private Vector3 m_LayoutCenter;
        private float m_LayoutRadius;
        /// <summary>
        /// Ratchet state: the largest zone radius seen since the ring center last moved, fed to
        /// ChooseFrame in place of the live radius.
        /// </summary>
        private bool m_ZoneSeen;
        private float m_ZoneMaxRadius;
        private Vector3 m_ZoneMaxCenter;

        /// <summary>
        /// Starts true, so the first Tick that yields no frame actually calls SetVisible to hide
        /// the root.
        /// </summary>
        private bool m_Shown = true;
        /// <summary>
        /// These fields hold what DrawMap last painted and are written only by UpdateMap, so Tick
        /// can skip repaints when nothing changed.
        /// </summary>
        private MinimapFrameKind m_Kind = MinimapFrameKind.None;
        private Vector3 m_FrameCenter;
        private float m_FrameRadius;
        private bool m_HasZone;
        private Vector3 m_ZoneCenter;
        private float m_ZoneRadius;
        /// <summary>
        /// This sentinel differs from the -1 used for "no zone", so the first UpdateMap after a
        /// reset never matches the cached key.
        /// </summary>
        private int m_ZoneKey = int.MinValue;
        private bool m_LandmarksDirty = true;

        private bool m_MarkerShown = true;
        /// <summary>
        /// NaN means "style not written yet", so the next UpdateMarker writes the translate or
        /// rotate unconditionally.
        /// </summary>
        private Vector2 m_MarkerOffset = new Vector2(float.NaN, float.NaN);
        private float m_MarkerRotation = float.NaN;
        private bool m_MarkerOnRim;

        private static readonly Color s_Sea = new Color(0.07f, 0.15f, 0.21f, 0.96f);
        private static readonly Color s_Land = new Color(0.27f, 0.37f, 0.25f, 0.96f);
        private static readonly Color s_ZoneGround = new Color(0.12f, 0.12f, 0.13f, 0.96f);
        private static readonly Color s_Rim = new Color(1f, 1f, 1f, 0.35f);
        private static readonly Color s_Zone = new Color(1f, 0.43f, 0.2f, 0.95f);
        private static readonly Color s_ZoneFill = new Color(1f, 0.43f, 0.2f, 0.12f);
        private static readonly Color s_PipOutline = new Color(0f, 0f, 0f, 0.7f);
        private static readonly Color s_Marker = new Color(1f, 1f, 1f, 0.98f);
        private static readonly Color s_MarkerOutline = new Color(0f, 0f, 0f, 0.75f);
        private static readonly Color s_Teammate = new Color(0.35f, 0.82f, 1f, 0.98f);

        /// <summary>Which frame is currently drawn (test seam for the mode policy).</summary>
        public MinimapFrameKind FrameKind => m_Kind;
        public float FrameRadius => m_FrameRadius;
        public Vector3 FrameCenter => m_FrameCenter;

        public void Bind(VisualElement root, string owner)
        {
            // Detaches the callbacks and the teammate layer of any earlier binding, so rebinding
            // never stacks duplicate handlers.
            Unbind();
            if (root == null)
            {
                return;
            }

            m_Root = UiElements.Require<VisualElement>(root, "minimap", owner);
            m_Canvas = UiElements.Require<VisualElement>(root, "minimap-canvas", owner);
            // The north label is only checked for presence and is not kept.
            UiElements.Require<Label>(root, "minimap-north", owner);
            m_Marker = UiElements.Require<VisualElement>(root, "minimap-player", owner);
            if (m_Canvas != null)
            {
                m_Canvas.generateVisualContent += DrawMap;
                // A resize invalidates both the cached marker offset and the painted disc;
                // OnGeometryChanged handles both.
                m_Canvas.RegisterCallback<GeometryChangedEvent>(OnGeometryChanged);

                // A child so teammate dots repaint on their own cadence without redrawing the map
                // disc, and stack above the disc (same host, later sibling) but below the marker.
                m_TeammateLayer = new VisualElement
                {
                    name = TeammatesLayerName,
                    pickingMode = PickingMode.Ignore
                };
                // Stretched over the whole canvas, so the layer's contentRect center coincides
                // with the canvas center that DrawMap uses.
                m_TeammateLayer.style.position = Position.Absolute;
                m_TeammateLayer.style.left = 0f;
                m_TeammateLayer.style.top = 0f;
                m_TeammateLayer.style.right = 0f;
                m_TeammateLayer.style.bottom = 0f;
                m_TeammateLayer.generateVisualContent += DrawTeammates;
                m_Canvas.Add(m_TeammateLayer);
            }
            if (m_Marker != null)
            {
                m_Marker.generateVisualContent += DrawMarker;
            }
            // Clears every cache, so the first Tick after binding repaints the map and rewrites
            // the marker style.
            ResetState();
        }

        public void Unbind()
        {
            if (m_Canvas != null)
            {
                m_Canvas.generateVisualContent -= DrawMap;
                m_Canvas.UnregisterCallback<GeometryChangedEvent>(OnGeometryChanged);
            }
            if (m_Marker != null)
            {
                m_Marker.generateVisualContent -= DrawMarker;
            }
            if (m_TeammateLayer != null)
            {
                m_TeammateLayer.generateVisualContent -= DrawTeammates;
                // The layer is created anew on each Bind, so it is detached here to keep only one
                // in the canvas.
                m_TeammateLayer.RemoveFromHierarchy();
            }
            m_Root = null;
            m_TeammateLayer = null;
            m_TeammateDots.Clear();
            m_Canvas = null;
            m_Marker = null;
            m_Layout = null;
            m_Landmarks.Clear();
        }

        public void Tick(MatchControllerBase match, PlayerAvatar subject)
        {
            if (m_Root == null)
            {
                return;
            }
            bool hasZone = ZoneBoundaryPresenter.TryReadPlayArea(
                match, out Vector3 zoneCenter, out float zoneRadius);
            // A null match passes a null layout, which ReadLayout treats as "no layout frame, no
            // landmarks".
            Tick(match != null ? match.Layout : null, hasZone, zoneCenter, zoneRadius, subject);
        }

        public void Tick(
            MatchLayout layout,
            bool hasZone,
            Vector3 zoneCenter,
            float zoneRadius,
            PlayerAvatar subject)
        {
            if (m_Root == null)
            {
                return;
            }
            // Reads the layout again only when the reference changes; landmarks and the frame are
            // not polled every frame.
            ReadLayout(layout);

            // Ratchet the ring radius upward, re-seeding it when the ring center moves.
            if (hasZone)
            {
                // The ring is re-seeded when its center moves more than 0.5 world units
                // horizontally. Otherwise the maximum only grows: a ring shrinking from 300 to 200
                // around the same center keeps 300, so the frame stays put while the ring shrinks
                // inside it.
                if (!m_ZoneSeen || MinimapProjection.HorizontalDistance(
                        zoneCenter, m_ZoneMaxCenter) > 0.5f)
                {
                    m_ZoneSeen = true;
                    m_ZoneMaxRadius = 0f;
                    m_ZoneMaxCenter = zoneCenter;
                }
                m_ZoneMaxRadius = Mathf.Max(m_ZoneMaxRadius, zoneRadius);
            }
            else
            {
                m_ZoneSeen = false;
                m_ZoneMaxRadius = 0f;
            }

            bool hasSubject = subject != null && subject.IsSpawned;
            // With no spawned subject the origin is passed as the subject position, and hasSubject
            // tells ChooseFrame and the marker to ignore it.
            Vector3 position = hasSubject ? subject.RenderPosition : Vector3.zero;
            MinimapFrameKind kind = MinimapProjection.ChooseFrame(
                m_HasLayoutFrame, m_LayoutCenter, m_LayoutRadius,
                hasZone, zoneCenter, m_ZoneMaxRadius,
                hasSubject, position,
                out Vector3 frameCenter, out float frameRadius);

            bool shown = kind != MinimapFrameKind.None;
            // Visibility is written only on a change, not every frame.
            if (shown != m_Shown)
            {
                m_Shown = shown;
                UiElements.SetVisible(m_Root, shown);
            }
            if (!shown)
            {
                // Clearing the kind and radius makes DrawMap bail out, and makes the next shown
                // Tick see a changed frame.
                m_Kind = MinimapFrameKind.None;
                m_FrameRadius = 0f;
                return;
            }

            // The live zone radius is passed here, while the frame was chosen from the ratcheted
            // maximum.
            UpdateMap(kind, frameCenter, frameRadius, hasZone, zoneCenter, zoneRadius);
            UpdateMarker(hasSubject, position, hasSubject ? SubjectYaw(subject) : 0f);
            UpdateTeammates(subject);
        }

        /// <summary>Pure visibility policy: own team, spawned, alive, and never the subject itself
        /// (the marker already shows them).</summary>
        public static bool ShowsTeammate(
            bool hasTeam, bool isTeammate, bool spawned, bool alive, bool isSubject)
        {
            return hasTeam && isTeammate && spawned && alive && !isSubject;
        }

        /// <summary>Test seam: current teammate dot positions, minimap pixels from the disc center.</summary>
        public IReadOnlyList<Vector2> TeammateDots => m_TeammateDots;

        private void UpdateTeammates(PlayerAvatar subject)
        {
            if (m_TeammateLayer == null)
            {
                return;
            }
            m_TeammateScratch.Clear();
            float mapRadius = MapRadius();
            // No dots are gathered before the canvas has a usable size or when there is no team.
            // The count check below then clears any old dots.
            if (LocalTeam.HasTeam && mapRadius > 0f)
            {
                IReadOnlyList<PlayerAvatar> avatars = PlayerAvatar.All;
                for (int i = 0; i < avatars.Count; i++)
                {
                    PlayerAvatar avatar = avatars[i];
                    if (avatar == null)
                    {
                        continue;
                    }
                    if (!ShowsTeammate(
                            LocalTeam.HasTeam,
                            LocalTeam.IsTeammate(avatar.NetworkObjectId),
                            avatar.IsSpawned,
                            avatar.IsSpawned && avatar.IsAlive.Value,
                            avatar == subject))
                    {
                        continue;
                    }
                    Vector2 offset = MinimapProjection.WorldToMap(
                        avatar.RenderPosition, m_FrameCenter, m_FrameRadius, mapRadius);
                    // Dots past the edge are pulled in so the whole dot, plus 1 px, stays inside
                    // the disc.
                    MinimapProjection.ClampToRim(ref offset, mapRadius - TeammateRadius - 1f);
                    m_TeammateScratch.Add(offset);
                }
            }

            // The comparison is by index, so the same dots gathered in a different avatar order
            // also count as a change and repaint.
            bool dirty = m_TeammateScratch.Count != m_TeammateDots.Count;
            for (int i = 0; !dirty && i < m_TeammateScratch.Count; i++)
            {
                dirty = (m_TeammateScratch[i] - m_TeammateDots[i]).sqrMagnitude >= MoveEpsilonPixels;
            }
            if (!dirty)
            {
                return;
            }
            m_TeammateDots.Clear();
            m_TeammateDots.AddRange(m_TeammateScratch);
            m_TeammateLayer.MarkDirtyRepaint();
        }

        private void ReadLayout(MatchLayout layout)
        {
            // A reference check only: changes inside the same layout object are not picked up.
            if (ReferenceEquals(layout, m_Layout))
            {
                return;
            }
            m_Layout = layout;
            // TryGetMapFrame writes the cached center and radius directly; a frame with a
            // non-positive radius counts as no layout frame.
            m_HasLayoutFrame = layout != null
                               && layout.TryGetMapFrame(out m_LayoutCenter, out m_LayoutRadius)
                               && m_LayoutRadius > 0f;
            if (layout != null)
            {
                layout.GetMapLandmarks(m_Landmarks);
            }
            else
            {
                m_Landmarks.Clear();
            }
            // Forces the next UpdateMap to repaint even if the frame and zone are unchanged, since
            // the pips may differ.
            m_LandmarksDirty = true;
        }

        private void UpdateMap(
            MinimapFrameKind kind,
            Vector3 frameCenter,
            float frameRadius,
            bool hasZone,
            Vector3 zoneCenter,
            float zoneRadius)
        {
            // This uses the live zone radius scaled by the frame radius, so a ring that shrinks by
            // less than about half of 1/256 of the frame keeps the same key and does not repaint.
            int zoneKey = hasZone ? Mathf.RoundToInt(zoneRadius / frameRadius * ZoneQuantization) : -1;
            // Computed before the cached fields are overwritten below.
            bool frameChanged = kind != m_Kind || frameRadius != m_FrameRadius || frameCenter != m_FrameCenter;
            // The zone center only matters while a zone exists, so a stale center with no zone
            // does not force repaints.
            bool unchanged = !m_LandmarksDirty
                             && kind == m_Kind
                             && frameRadius == m_FrameRadius
                             && frameCenter == m_FrameCenter
                             && zoneKey == m_ZoneKey
                             && (!hasZone || zoneCenter == m_ZoneCenter);
            if (unchanged)
            {
                return;
            }
            m_LandmarksDirty = false;
            m_Kind = kind;
            m_FrameCenter = frameCenter;
            m_FrameRadius = frameRadius;
            m_HasZone = hasZone;
            m_ZoneCenter = zoneCenter;
            m_ZoneRadius = zoneRadius;
            m_ZoneKey = zoneKey;
            if (frameChanged)
            {
                // The frame moved/rescaled: a sub-pixel-quantized offset would now snap to a dot
                // somewhere new without ever repainting the marker.
                m_MarkerOffset = new Vector2(float.NaN, float.NaN);
            }
            m_Canvas?.MarkDirtyRepaint();
        }

        private void UpdateMarker(bool hasSubject, Vector3 position, float yaw)
        {
            if (m_Marker == null)
            {
                return;
            }
            // Canvas metrics are only valid once the host layout pass ran; the geometry callback
            // re-resolves everything when they change.
            float mapRadius = MapRadius();
            // The marker hides without a subject, and also while MapRadius reports 0 because the
            // canvas has not been laid out yet.
            bool shown = hasSubject && mapRadius > 0f;
            if (shown != m_MarkerShown)
            {
                m_MarkerShown = shown;
                UiElements.SetVisible(m_Marker, shown);
            }
            if (!shown)
            {
                return;
            }

            Vector2 offset = MinimapProjection.WorldToMap(position, m_FrameCenter, m_FrameRadius, mapRadius);
            // ClampToRim pins an off-map subject at the rim, MarkerRimInset pixels inside the
            // edge, and its result drives the rim style class below.
            bool onRim = MinimapProjection.ClampToRim(
                ref offset, mapRadius - MarkerRimInset);
            // Translate is rewritten only when either axis moves 0.25 px or more since the last
            // write, or after an invalidation set NaN.
            if (float.IsNaN(m_MarkerOffset.x)
                || Mathf.Abs(offset.x - m_MarkerOffset.x) >= MoveEpsilonPixels
                || Mathf.Abs(offset.y - m_MarkerOffset.y) >= MoveEpsilonPixels)
            {
                m_MarkerOffset = offset;
                m_Marker.style.translate = new Translate(offset.x, offset.y);
            }

            float rotation = MinimapProjection.HeadingRotation(yaw);
            if (float.IsNaN(m_MarkerRotation)
                || Mathf.Abs(Mathf.DeltaAngle(rotation, m_MarkerRotation)) >= TurnEpsilonDegrees)
            {
                m_MarkerRotation = rotation;
                m_Marker.style.rotate = new Rotate(Angle.Degrees(rotation));
            }

            if (onRim != m_MarkerOnRim)
            {
                m_MarkerOnRim = onRim;
                m_Marker.EnableInClassList(MarkerRimClass, onRim);
            }
        }

        /// <summary>
        /// Prefers the motor's render yaw and falls back to the transform's Y euler angle when
        /// there is no motor.
        /// </summary>
        private static float SubjectYaw(PlayerAvatar subject)
        {
            return subject.Motor != null
                ? subject.Motor.RenderYaw
                : subject.transform.eulerAngles.y;
        }

        /// <summary>
        /// Half the canvas's shorter side minus the rim band. For example, a 160x150 content rect
        /// gives 75 - 2 = 73 px. NaN, which occurs before layout, or anything of 1 px or less
        /// yields 0, which callers treat as "not laid out".
        /// </summary>
        private float MapRadius()
        {
            if (m_Canvas == null)
            {
                return 0f;
            }
            Rect rect = m_Canvas.contentRect;
            float radius = Mathf.Min(rect.width, rect.height) * 0.5f - RimWidth;
            return float.IsNaN(radius) || radius <= 1f ? 0f : radius;
        }

        /// <summary>
        /// A resize changes the pixel scale, so the marker offset is invalidated and the disc
        /// repainted.
        /// </summary>
        private void OnGeometryChanged(GeometryChangedEvent evt)
        {
            m_MarkerOffset = new Vector2(float.NaN, float.NaN);
            m_Canvas?.MarkDirtyRepaint();
        }

        private void ResetState()
        {
            m_Layout = null;
            m_HasLayoutFrame = false;
            m_Landmarks.Clear();
            m_LandmarksDirty = true;
            m_ZoneSeen = false;
            m_ZoneMaxRadius = 0f;
            m_Shown = true;
            m_Kind = MinimapFrameKind.None;
            m_FrameRadius = 0f;
            m_HasZone = false;
            m_ZoneKey = int.MinValue;
            m_MarkerShown = true;
            m_MarkerOffset = new Vector2(float.NaN, float.NaN);
            m_MarkerRotation = float.NaN;
            m_MarkerOnRim = false;
            // The class flag is cleared along with the cached bool, so the element matches the
            // reset state.
            m_Marker?.EnableInClassList(MarkerRimClass, false);
            m_TeammateDots.Clear();
            m_TeammateLayer?.MarkDirtyRepaint();
        }

        private void DrawMap(MeshGenerationContext ctx)
        {
            // The negated comparison also rejects a NaN radius.
            if (m_Kind == MinimapFrameKind.None || !(m_FrameRadius > 0f))
            {
                return;
            }
            VisualElement element = ctx.visualElement;
            Rect rect = element.contentRect;
            Vector2 center = rect.center;
            float mapRadius = Mathf.Min(rect.width, rect.height) * 0.5f - RimWidth;
            if (!(mapRadius > 1f))
            {
                return;
            }
            // Pixels per world unit; for example, 73 px over a frame radius of 300 gives about
            // 0.243.
            float scale = mapRadius / m_FrameRadius;
            Painter2D painter = ctx.painter2D;

            // Ground: sea around the island for a layout frame, plain ground otherwise.
            FillCircle(painter, center, mapRadius, m_Kind == MinimapFrameKind.Layout ? s_Sea : s_ZoneGround);
            if (m_Kind == MinimapFrameKind.Layout)
            {
                // The island is clamped to the disc, so a layout radius larger than the frame
                // never paints past the rim.
                FillCircle(painter, center, Mathf.Min(mapRadius, m_LayoutRadius * scale), s_Land);
            }

            if (m_HasZone)
            {
                DrawZone(painter, center, mapRadius, scale);
            }

            for (int i = 0; i < m_Landmarks.Count; i++)
            {
                MapLandmark landmark = m_Landmarks[i];
                Vector2 offset = MinimapProjection.WorldToMap(
                    landmark.Position, m_FrameCenter, m_FrameRadius, mapRadius);
                // Pips that would overlap the rim band are skipped rather than clamped.
                if (offset.sqrMagnitude > (mapRadius - PipRadius) * (mapRadius - PipRadius))
                {
                    continue;
                }
                FillCircle(painter, center + offset, PipRadius, landmark.Color);
                painter.lineWidth = 1.5f;
                painter.strokeColor = s_PipOutline;
                painter.BeginPath();
                painter.Arc(center + offset, PipRadius, Angle.Degrees(0f), Angle.Degrees(360f));
                painter.Stroke();
            }

            painter.lineWidth = RimWidth;
            painter.strokeColor = s_Rim;
            painter.BeginPath();
            // Stroked at mapRadius + 1 with width 2, so it fills exactly the RimWidth band
            // reserved by MapRadius.
            painter.Arc(center, mapRadius + 1f, Angle.Degrees(0f), Angle.Degrees(360f));
            painter.Stroke();
        }

        private void DrawZone(Painter2D painter, Vector2 center, float mapRadius, float scale)
        {
            Vector2 offset = MinimapProjection.WorldToMap(
                m_ZoneCenter, m_FrameCenter, m_FrameRadius, mapRadius);
            float pixelRadius = m_ZoneRadius * scale;
            // When the ring scales below its stroke width, a dot is drawn instead of a ring.
            if (pixelRadius < ZoneRingWidth)
            {
                // Collapsed to (near) zero: a dot, not an invisible hairline ring.
                if (offset.magnitude + ZoneRingWidth <= mapRadius)
                {
                    FillCircle(painter, center + offset, ZoneRingWidth, s_Zone);
                }
            }
            else
            {
                // The translucent fill is drawn only when the whole ring fits inside the disc; a
                // ring crossing the rim gets only the clipped stroke.
                if (offset.magnitude + pixelRadius <= mapRadius)
                {
                    FillCircle(painter, center + offset, pixelRadius, s_ZoneFill);
                }
                painter.lineWidth = ZoneRingWidth;
                painter.lineCap = LineCap.Round;
                painter.strokeColor = s_Zone;
                painter.BeginPath();
                bool drawing = false;
                // Squared clip radius for stroke centers: points more than mapRadius minus half
                // the stroke width from center are dropped.
                float clip = (mapRadius - ZoneRingWidth * 0.5f) * (mapRadius - ZoneRingWidth * 0.5f);
                // RingSegments + 1 points, where the last equals the first, so a fully visible
                // ring closes. It starts at the top, (0, -r), and runs clockwise on screen.
                for (int i = 0; i <= RingSegments; i++)
                {
                    float angle = i * Mathf.PI * 2f / RingSegments;
                    Vector2 point = offset + new Vector2(Mathf.Sin(angle), -Mathf.Cos(angle)) * pixelRadius;
                    if (point.sqrMagnitude > clip)
                    {
                        // Part of the ring lies outside the disc: break the arc so no chord is
                        // stroked across it.
                        drawing = false;
                        continue;
                    }
                    if (drawing)
                    {
                        painter.LineTo(center + point);
                    }
                    else
                    {
                        painter.MoveTo(center + point);
                        drawing = true;
                    }
                }
                painter.Stroke();
            }

            // The rim arrow is drawn both for a dot and for a ring, but only when TryRimArrow
            // yields one for the zone center.
            if (!MinimapProjection.TryRimArrow(
                    offset, mapRadius, RimArrowInset, RimArrowLength, out Vector2 tip, out Vector2 back))
            {
                return;
            }
            Vector2 direction = (tip - back).normalized;
            // Perpendicular to the arrow's axis, used to spread its base 6 px to each side, 12 px
            // wide in total.
            Vector2 normal = new Vector2(-direction.y, direction.x);
            painter.fillColor = s_Zone;
            painter.BeginPath();
            painter.MoveTo(center + tip);
            painter.LineTo(center + back + normal * RimArrowHalfWidth);
            painter.LineTo(center + back - normal * RimArrowHalfWidth);
            painter.ClosePath();
            painter.Fill();
        }

        private static void FillCircle(Painter2D painter, Vector2 center, float radius, Color color)
        {
            // The negated comparison skips zero, negative and NaN radii.
            if (!(radius > 0f))
            {
                return;
            }
            painter.fillColor = color;
            painter.BeginPath();
            painter.Arc(center, radius, Angle.Degrees(0f), Angle.Degrees(360f));
            painter.ClosePath();
            painter.Fill();
        }

        private void DrawTeammates(MeshGenerationContext ctx)
        {
            if (m_TeammateDots.Count == 0)
            {
                return;
            }
            // The layer is stretched over the canvas, so its center equals the disc center the
            // dots were projected from.
            Vector2 center = ctx.visualElement.contentRect.center;
            Painter2D painter = ctx.painter2D;
            for (int i = 0; i < m_TeammateDots.Count; i++)
            {
                FillCircle(painter, center + m_TeammateDots[i], TeammateRadius, s_Teammate);
                painter.lineWidth = 1.5f;
                painter.strokeColor = s_MarkerOutline;
                painter.BeginPath();
                painter.Arc(center + m_TeammateDots[i], TeammateRadius,
                    Angle.Degrees(0f), Angle.Degrees(360f));
                painter.Stroke();
            }
        }

        /// <summary>The player's forward-pointing wedge, painted once — the element itself rotates.</summary>
        private static void DrawMarker(MeshGenerationContext ctx)
        {
            Rect rect = ctx.visualElement.contentRect;
            // Skips painting when the rect is too small to fit the 1 px inset.
            if (rect.width <= 2f || rect.height <= 2f)
            {
                return;
            }
            Painter2D painter = ctx.painter2D;
            painter.fillColor = s_Marker;
            painter.strokeColor = s_MarkerOutline;
            painter.lineWidth = 1.5f;
            painter.lineJoin = LineJoin.Round;
            painter.BeginPath();
            painter.MoveTo(new Vector2(rect.center.x, rect.yMin + 1f));
            painter.LineTo(new Vector2(rect.xMax - 1f, rect.yMax - 1f));
            painter.LineTo(new Vector2(rect.center.x, rect.yMin + rect.height * 0.7f));
            painter.LineTo(new Vector2(rect.xMin + 1f, rect.yMax - 1f));
            painter.ClosePath();
            painter.Fill();
            painter.Stroke();
        }
    }
}
