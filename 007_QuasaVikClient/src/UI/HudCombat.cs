using QuasaVik.Client.Combat;
using QuasaVik.Core.Combat;
using QuasaVik.Gameplay.Combat;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuasaVik.Client.UI
{
    /// <summary>
    /// The combat HUD: crosshair, use ring, damage arcs, damage vignette and hit marker, each
    /// drawn as vector content with <see cref="Painter2D"/> or a generated mesh.
    /// </summary>
    public sealed class HudCombat
    {
        public enum HitMarkerKind : byte
        {
            None = 0,
            Hit = 1,
            Sprint = 2,
            Kill = 3,
        }

        /// <summary>How long an ordinary hit marker stays on screen.</summary>
        public const float HitMarkerSeconds = 0.12f;

        /// <summary>How long a kill marker stays on screen.</summary>
        public const float KillMarkerSeconds = 0.35f;

        private const float ArcHalfDegrees = 24f;
        private const float ArcWidth = 9f;
        private const float RingWidth = 3.5f;
        private const float PulsePeakOpacity = 0.9f;

        private const float MarkerInner = 6f;
        private const float MarkerOuter = 12f;
        private const float MarkerWidth = 2.5f;
        private const float MarkerOutlineWidth = 4.5f;

        private static readonly Color s_RingTrack = new Color(1f, 1f, 1f, 0.2f);
        private static readonly Color s_RingFill = new Color(1f, 1f, 1f, 0.95f);
        private static readonly Color s_RingFull = new Color(0.96f, 0.77f, 0.26f, 1f);
        private static readonly Color32 s_PulseEdge = new Color32(200, 24, 24, 170);
        private static readonly Color32 s_PulseInner = new Color32(200, 24, 24, 0);
        private static readonly Color s_ArcColor = new Color(0.95f, 0.16f, 0.12f, 0.95f);

        private static readonly Color s_MarkerHit = new Color(1f, 1f, 1f, 1f);
        private static readonly Color s_MarkerKill = new Color(0.96f, 0.2f, 0.16f, 1f);
        private static readonly Color s_MarkerOutline = new Color(0f, 0f, 0f, 0.55f);

        private readonly CombatClientEvents.HitConfirmHandler m_OnHit;
        private VisualElement m_Crosshair;
        private VisualElement m_Dot;
        private VisualElement m_Ring;
        private VisualElement m_ArcLayer;
        private VisualElement m_Vignette;
        private VisualElement m_Numbers;
        private VisualElement m_Marker;
        private bool m_HitSubscribed;

        /// <summary>The kind of the most recently started hit marker.</summary>
        public HitMarkerKind LastHitKind => m_HitKind;
        private HitMarkerKind m_HitKind;
        private readonly VisualElement[] m_Arcs = new VisualElement[4];
        private readonly float[] m_ArcOpacity = new float[4];
        private float m_RingProgress = -1f;
        private float m_DotScale = 1f;
        private float m_PulseOpacity = -1f;
        private bool m_CrosshairShown = true;
        private float m_HitAt = float.NegativeInfinity;
        private HitMarkerKind m_MarkerDrawnKind = HitMarkerKind.Hit;
        private float m_MarkerOpacity = -1f;
        private float m_MarkerScale = -1f;

        public HudCombat()
        {
            // The handler is stored once so the same delegate instance can be removed in Unbind; a
            // fresh method-group conversion would not match.
            m_OnHit = OnHitConfirm;
        }

        public void Bind(VisualElement root, string owner)
        {
            // Unbinding first removes the draw callbacks and arcs of a previous root, so calling
            // Bind twice does not double-subscribe or duplicate arcs.
            Unbind();
            if (root == null)
            {
                return;
            }

            m_Crosshair = UiElements.Require<VisualElement>(root, "crosshair", owner);
            m_Dot = UiElements.Require<VisualElement>(root, "crosshair-dot", owner);
            m_Ring = UiElements.Require<VisualElement>(root, "use-ring", owner);
            m_ArcLayer = UiElements.Require<VisualElement>(root, "damage-arcs", owner);
            m_Vignette = UiElements.Require<VisualElement>(root, "damage-vignette", owner);
            m_Numbers = UiElements.Require<VisualElement>(root, "damage-numbers", owner);

            m_Marker = UiElements.Require<VisualElement>(root, "hit-marker", owner);
            if (m_Marker != null)
            {
                m_Marker.generateVisualContent += DrawMarker;
                m_Marker.style.opacity = 0f;
            }

            // Confirmed hits arrive on the HitConfirm channel and go through ShowHit.
            if (!m_HitSubscribed)
            {
                // The flag keeps the static event at one subscription per instance however often
                // Bind runs.
                m_HitSubscribed = true;
                CombatClientEvents.HitConfirmReceived += m_OnHit;
            }

            if (m_Ring != null)
            {
                m_Ring.generateVisualContent += DrawRing;
            }

            if (m_Vignette != null)
            {
                m_Vignette.generateVisualContent += DrawPulse;
                m_Vignette.style.opacity = 0f;
            }

            if (m_ArcLayer != null)
            {
                // One child per damage-arc slot; UpdateArcs reads client.DamageArcs by the same
                // index, so the count of four must match that array.
                for (int i = 0; i < m_Arcs.Length; i++)
                {
                    var arc = new VisualElement
                    {
                        name = "damage-arc-" + i,
                        pickingMode = PickingMode.Ignore,
                    };
                    arc.AddToClassList("hud-damage-arc");
                    arc.generateVisualContent += DrawArc;
                    arc.style.opacity = 0f;
                    m_ArcLayer.Add(arc);
                    m_Arcs[i] = arc;
                    m_ArcOpacity[i] = 0f;
                }
            }

            // This instance takes over the shared static layer; Unbind only clears it if it still
            // points at this instance's layer.
            DamageNumberOverlay.HudLayer = m_Numbers;

            // Sentinels of -1 force the first Tick to write ring, vignette and marker styles,
            // since no real value compares equal to them.
            m_RingProgress = -1f;
            m_DotScale = 1f;
            m_PulseOpacity = -1f;
            m_CrosshairShown = true;
            m_HitKind = HitMarkerKind.None;
            m_HitAt = float.NegativeInfinity;
            m_MarkerOpacity = -1f;
            m_MarkerScale = -1f;
        }

        public void Unbind()
        {
            if (m_Ring != null)
            {
                m_Ring.generateVisualContent -= DrawRing;
            }

            if (m_Vignette != null)
            {
                m_Vignette.generateVisualContent -= DrawPulse;
            }

            if (m_Marker != null)
            {
                m_Marker.generateVisualContent -= DrawMarker;
            }

            if (m_HitSubscribed)
            {
                m_HitSubscribed = false;
                CombatClientEvents.HitConfirmReceived -= m_OnHit;
            }

            for (int i = 0; i < m_Arcs.Length; i++)
            {
                if (m_Arcs[i] != null)
                {
                    m_Arcs[i].generateVisualContent -= DrawArc;
                    m_Arcs[i].RemoveFromHierarchy();
                    m_Arcs[i] = null;
                }
            }

            // Leaves the layer alone if another HUD has bound since, so unbinding an old HUD does
            // not blank a newer one.
            if (ReferenceEquals(DamageNumberOverlay.HudLayer, m_Numbers))
            {
                DamageNumberOverlay.HudLayer = null;
            }

            m_Crosshair = null;
            m_Dot = null;
            m_Ring = null;
            m_ArcLayer = null;
            m_Vignette = null;
            m_Numbers = null;
            m_Marker = null;
        }

        /// <summary>
        /// <paramref name="playing"/> shows the crosshair and the use ring.
        /// <paramref name="cameraYaw"/> orients the damage arcs relative to the camera.
        /// </summary>
        public void Tick(float now, bool playing, float cameraYaw)
        {
            var client = CombatClient.Instance;

            // Visibility is written only on a change; m_CrosshairShown starts true to match a
            // freshly bound crosshair.
            if (m_CrosshairShown != playing)
            {
                m_CrosshairShown = playing;
                UiElements.SetVisible(m_Crosshair, playing);
            }

            // -1 hides the ring; it is used when not playing or with no combat client.
            float progress = playing && client != null ? client.UseProgress : -1f;
            var localUse = (UseAction)(client != null ? (byte)client.LocalUse : 0u);
            bool loadingOrEating = localUse == UseAction.Load || localUse == UseAction.Eat;
            SetRing(progress);
            // While loading or eating the dot grows with progress, reusing PulsePeakOpacity as
            // the growth factor: at progress 0.5 it scales to 1.45, at 1 to 1.9.
            SetDotScale(loadingOrEating && progress >= 0f
                ? 1f + PulsePeakOpacity * progress
                : 1f);

            UpdateArcs(client, now, cameraYaw);
            UpdatePulse(client, now);
            UpdateMarker(now);
        }

        /// <summary>
        /// Starts the hit marker, unless it would cut short an active kill marker.
        /// </summary>
        public void ShowHit(HitMarkerKind kind, float now)
        {
            // Age is now minus the last start; before any hit it is +infinity, so nothing blocks
            // the first marker.
            if (!ShouldReplaceMarker(m_HitKind, now - m_HitAt, kind))
            {
                return;
            }

            m_HitKind = kind;
            m_HitAt = now;
        }

        /// <summary>
        /// Maps a confirmed hit's flags to the marker kind to show.
        /// </summary>
        public static HitMarkerKind MarkerKindFor(HitFlags flags)
        {
            // Without the Damaged flag no marker shows, even if Killed or SprintHit is set.
            if ((flags & HitFlags.Damaged) == 0)
            {
                return HitMarkerKind.None;
            }

            // Kill outranks Sprint when both flags are set.
            if ((flags & HitFlags.Killed) != 0)
            {
                return HitMarkerKind.Kill;
            }

            return (flags & HitFlags.SprintHit) == 0 ? HitMarkerKind.Hit : HitMarkerKind.Sprint;
        }

        /// <summary>
        /// The marker has a single DrawMarker slot. A later non-kill hit cannot downgrade a kill
        /// marker still within its 350 ms; any other later hit replaces the marker and restarts it.
        /// </summary>
        public static bool ShouldReplaceMarker(HitMarkerKind current, float currentAge, HitMarkerKind next)
        {
            if (next == HitMarkerKind.None)
            {
                return false;
            }

            // A negative age, from a clock earlier than the marker's start, counts as not active
            // so it cannot pin a kill marker forever.
            bool currentKillActive = current == HitMarkerKind.Kill
                && currentAge >= 0f && currentAge < KillMarkerSeconds;
            // A new kill always restarts the marker, even over an active kill.
            return next == HitMarkerKind.Kill || !currentKillActive;
        }

        /// <summary>
        /// Full opacity for the first half of the marker's duration, then a linear fade; the scale
        /// starts at 1.2x its peak (1.3x for a kill, 1x otherwise) and eases down to the peak.
        /// </summary>
        public static bool EvaluateHitMarker(HitMarkerKind kind, float age, out float opacity, out float scale)
        {
            float duration = kind == HitMarkerKind.Kill ? KillMarkerSeconds : HitMarkerSeconds;
            // Returns false and zero opacity outside [0, duration), so a NaN or future age hides
            // the marker instead of drawing it.
            if (kind == HitMarkerKind.None || float.IsNaN(age) || age < 0f || age >= duration)
            {
                opacity = 0f;
                scale = 1f;
                return false;
            }

            float phase = age / duration;
            // Example for a hit (0.12 s): at 0.09 s phase is 0.75, opacity 0.5.
            opacity = phase < 0.5f ? 1f : 2f * (1f - phase);

            float peak = kind == HitMarkerKind.Kill ? 1.3f : 1f;
            // Example for a kill at phase 0: 1.3 × 1.2 = 1.56, easing to 1.3 at the end.
            scale = peak * (1f + 0.2f * (1f - phase));
            return true;
        }

        public static Color HitMarkerColor(HitMarkerKind kind)
        {
            switch (kind)
            {
                case HitMarkerKind.Kill: return s_MarkerKill;
                case HitMarkerKind.Sprint: return s_RingFull; // the same yellow as the full ring
                default: return s_MarkerHit;
            }
        }

        /// <summary>Fade for an arc's age in seconds: a quadratic falloff to zero over 4 seconds.</summary>
        public static float ArcOpacity(float age)
        {
            if (float.IsNaN(age) || age < 0f || age >= 4f)
            {
                return 0f;
            }

            float t = age / 4f;
            // Example: at 2 s t is 0.5 and opacity 0.75; it reaches 0 at 4 s.
            return 1f - t * t;
        }

        /// <summary>
        /// Rotation for an arc element: the signed shortest difference from the camera yaw to the
        /// damage's world yaw, in degrees.
        /// </summary>
        public static float ArcRotation(float cameraYaw, float worldYaw)
        {
            // DeltaAngle wraps to (-180, 180], e.g. camera 350° and damage 10° give +20°.
            return Mathf.DeltaAngle(cameraYaw, worldYaw);
        }

        private void SetRing(float progress)
        {
            if (m_Ring == null)
            {
                return;
            }

            bool visible = progress >= 0f;

            // Quantized to 200 steps so tiny changes don't repaint.
            float quantized = visible ? Mathf.Round(progress * 200f) / 200f : -1f;
            // Comparing quantized values skips repaints for changes under half a step (0.0025);
            // the -1 sentinel keeps hidden-to-hidden a no-op.
            if (Mathf.Approximately(quantized, m_RingProgress))
            {
                return;
            }

            // Compares against the old value before overwriting it, so the visibility change is
            // detected.
            bool visibilityChanged = (m_RingProgress >= 0f) != visible;
            m_RingProgress = quantized;
            if (visibilityChanged)
            {
                UiElements.SetVisible(m_Ring, visible);
            }

            m_Ring.MarkDirtyRepaint();
        }

        private void SetDotScale(float scale)
        {
            if (m_Dot == null || Mathf.Abs(scale - m_DotScale) < 0.01f)
            {
                return;
            }

            m_DotScale = scale;
            m_Dot.style.scale = new Scale(new Vector3(scale, scale, 1f));
        }

        private void UpdateArcs(CombatClient client, float now, float cameraYaw)
        {
            for (int i = 0; i < m_Arcs.Length; i++)
            {
                var arc = m_Arcs[i];
                if (arc == null)
                {
                    continue;
                }

                float opacity = 0f;
                float rotation = 0f;
                if (client != null)
                {
                    var slot = client.DamageArcs[i];
                    // A negative Start marks an empty slot; its arc fades to zero opacity.
                    if (slot.Start >= 0f)
                    {
                        opacity = ArcOpacity(now - slot.Start);
                        rotation = ArcRotation(cameraYaw, slot.WorldYaw);
                    }
                }

                // Skips style writes for arcs that were already hidden and stay hidden; an arc
                // that just ran out still gets its final zero written.
                if (opacity <= 0f && m_ArcOpacity[i] <= 0f)
                {
                    continue;
                }

                m_ArcOpacity[i] = opacity;
                arc.style.opacity = opacity;
                arc.style.rotate = new Rotate(Angle.Degrees(rotation));
            }
        }

        private void UpdatePulse(CombatClient client, float now)
        {
            if (m_Vignette == null)
            {
                return;
            }

            // No client gives an infinite age, so the vignette settles at zero.
            float age = client != null ? now - client.LastDamagedAt : float.PositiveInfinity;

            // Linear decay over PulseSeconds, squared for the opacity.
            const float PulseSeconds = 0.45f;
            float decay = age >= 0f && age < PulseSeconds ? 1f - age / PulseSeconds : 0f;
            // Example: at 0.225 s decay is 0.5 and opacity 0.9 × 0.25 = 0.225.
            float opacity = PulsePeakOpacity * decay * decay;

            // The 0.005 threshold suppresses tiny style writes; the -1 sentinel makes the first
            // update always write.
            if (Mathf.Abs(opacity - m_PulseOpacity) < 0.005f)
            {
                return;
            }

            m_PulseOpacity = opacity;
            m_Vignette.style.opacity = opacity;
        }

        private void OnHitConfirm(in HitConfirm message)
        {
            // Uses unscaled time, so Tick must be passed the same clock for marker ages to make
            // sense.
            ShowHit(MarkerKindFor(message.Flags), Time.unscaledTime);
        }

        /// <summary>
        /// Applies the current marker's opacity and scale, repainting only when the drawn kind
        /// changes and writing styles only when the values change noticeably.
        /// </summary>
        private void UpdateMarker(float now)
        {
            if (m_Marker == null)
            {
                return;
            }

            float opacity;
            float scale;
            // The return value is ignored; a hidden marker comes back as opacity 0 and scale 1,
            // which the writes below apply.
            EvaluateHitMarker(m_HitKind, now - m_HitAt, out opacity, out scale);

            // Repaints only while visible; a kind change on a hidden marker waits until it shows,
            // and the last drawn color stays meanwhile.
            if (opacity > 0f && m_HitKind != m_MarkerDrawnKind)
            {
                m_MarkerDrawnKind = m_HitKind;
                m_Marker.MarkDirtyRepaint();
            }

            // Always write the drop to zero, even when the change is below the threshold.
            if (Mathf.Abs(opacity - m_MarkerOpacity) >= 0.01f
                || (opacity <= 0f && m_MarkerOpacity > 0f))
            {
                m_MarkerOpacity = opacity;
                m_Marker.style.opacity = opacity;
            }

            if (Mathf.Abs(scale - m_MarkerScale) >= 0.01f)
            {
                m_MarkerScale = scale;
                m_Marker.style.scale = new Scale(new Vector3(scale, scale, 1f));
            }
        }

        private void DrawMarker(MeshGenerationContext ctx)
        {
            Rect r = ctx.visualElement.contentRect;
            // Skips drawing before layout has given the element a usable size.
            if (r.width <= 1f || r.height <= 1f)
            {
                return;
            }

            Painter2D painter = ctx.painter2D;
            painter.lineCap = LineCap.Round;

            // A wider dark outline first, then the colored arms on top.
            painter.lineWidth = MarkerOutlineWidth;
            painter.strokeColor = s_MarkerOutline;
            StrokeTicks(painter, r.center);

            painter.lineWidth = MarkerWidth;
            painter.strokeColor = HitMarkerColor(m_MarkerDrawnKind);
            StrokeTicks(painter, r.center);
        }

        private static void StrokeTicks(Painter2D painter, Vector2 center)
        {
            painter.BeginPath();
            for (int i = 0; i < 4; i++)
            {
                // The two low bits of i pick the signs, giving the four diagonals; 0.70710677 is
                // 1/√2, so each direction is unit length.
                Vector2 dir = new Vector2(
                    (i & 1) == 0 ? 0.70710677f : -0.70710677f,
                    (i & 2) == 0 ? 0.70710677f : -0.70710677f);
                painter.MoveTo(center + dir * MarkerInner);
                painter.LineTo(center + dir * MarkerOuter);
            }

            painter.Stroke();
        }

        /// <summary>
        /// The use/reload progress ring: a faint full track, then the progress arc clockwise from
        /// the top, gold once complete.
        /// </summary>
        private void DrawRing(MeshGenerationContext ctx)
        {
            float progress = m_RingProgress;
            // The ring draws only when progress is 0 or more; -1 means hidden.
            if (progress < 0f)
            {
                return;
            }

            Rect r = ctx.visualElement.contentRect;
            // Inset by the stroke width so the stroke stays inside the content rect.
            float radius = Mathf.Min(r.width, r.height) * 0.5f - RingWidth;
            if (radius <= 1f)
            {
                return;
            }

            Painter2D painter = ctx.painter2D;
            painter.lineWidth = RingWidth;
            painter.lineCap = LineCap.Round;

            painter.strokeColor = s_RingTrack;
            painter.BeginPath();
            painter.Arc(r.center, radius, Angle.Degrees(0f), Angle.Degrees(360f));
            painter.Stroke();

            // At exactly zero progress only the track is drawn.
            if (progress <= 0f)
            {
                return;
            }

            painter.strokeColor = progress >= 1f ? s_RingFull : s_RingFill;
            painter.BeginPath();
            // Starts at -90°, the top, and sweeps clockwise; e.g. progress 0.25 ends at 0°, the
            // right side.
            painter.Arc(r.center, radius, Angle.Degrees(-90f), Angle.Degrees(-90f + 360f * Mathf.Clamp01(progress)));
            painter.Stroke();
        }

        /// <summary>
        /// One red damage wedge at the top of its element; the element's rotation points it at
        /// the damage source.
        /// </summary>
        private static void DrawArc(MeshGenerationContext ctx)
        {
            Rect r = ctx.visualElement.contentRect;
            float radius = Mathf.Min(r.width, r.height) * 0.5f - ArcWidth;
            if (radius <= 1f)
            {
                return;
            }

            Painter2D painter = ctx.painter2D;
            painter.lineWidth = ArcWidth;
            painter.lineCap = LineCap.Round;
            painter.strokeColor = s_ArcColor;

            // A 48° wedge centered on the top of the element.
            painter.BeginPath();
            // The wedge sits at the top, and the element's rotation from ArcRotation turns it
            // toward the source.
            painter.Arc(r.center, radius, Angle.Degrees(-90f - ArcHalfDegrees), Angle.Degrees(-90f + ArcHalfDegrees));
            painter.Stroke();
        }

        /// <summary>
        /// The screen-edge damage vignette: four mesh quads, red at the outer edge and transparent
        /// toward the inside. The element's opacity carries the fade.
        /// </summary>
        private static void DrawPulse(MeshGenerationContext ctx)
        {
            Rect r = ctx.visualElement.contentRect;
            if (r.width <= 1f || r.height <= 1f)
            {
                return;
            }

            // The band is 22% of the shorter side; e.g. a 1080-pixel-high screen gives about 238
            // pixels.
            float w = Mathf.Min(r.width, r.height) * 0.22f;
            // Four quads of four vertices and six indices each; the Quad offsets 0, 4, 8, 12 must
            // match this allocation.
            MeshWriteData m = ctx.Allocate(16, 24);
            Vector2 tl = new Vector2(r.xMin, r.yMin);
            Vector2 tr = new Vector2(r.xMax, r.yMin);
            Vector2 br = new Vector2(r.xMax, r.yMax);
            Vector2 bl = new Vector2(r.xMin, r.yMax);
            Vector2 itl = tl + new Vector2(w, w);
            Vector2 itr = tr + new Vector2(-w, w);
            Vector2 ibr = br + new Vector2(-w, -w);
            Vector2 ibl = bl + new Vector2(w, -w);

            Quad(m, 0, tl, tr, itr, itl);
            Quad(m, 4, tr, br, ibr, itr);
            Quad(m, 8, br, bl, ibl, ibr);
            Quad(m, 12, bl, tl, itl, ibl);
        }

        /// <summary>
        /// Vertices go outer edge first, then inner, so tint fades from red to transparent across
        /// the band; two triangles (0,1,2) and (0,2,3) cover the quad.
        /// </summary>
        private static void Quad(MeshWriteData mesh, ushort first,
            Vector2 outerA, Vector2 outerB, Vector2 innerB, Vector2 innerA)
        {
            mesh.SetNextVertex(new Vertex { position = new Vector3(outerA.x, outerA.y, Vertex.nearZ), tint = s_PulseEdge });
            mesh.SetNextVertex(new Vertex { position = new Vector3(outerB.x, outerB.y, Vertex.nearZ), tint = s_PulseEdge });
            mesh.SetNextVertex(new Vertex { position = new Vector3(innerB.x, innerB.y, Vertex.nearZ), tint = s_PulseInner });
            mesh.SetNextVertex(new Vertex { position = new Vector3(innerA.x, innerA.y, Vertex.nearZ), tint = s_PulseInner });
            mesh.SetNextIndex(first);
            mesh.SetNextIndex((ushort)(first + 1));
            mesh.SetNextIndex((ushort)(first + 2));
            mesh.SetNextIndex(first);
            mesh.SetNextIndex((ushort)(first + 2));
            mesh.SetNextIndex((ushort)(first + 3));
        }
    }
}
