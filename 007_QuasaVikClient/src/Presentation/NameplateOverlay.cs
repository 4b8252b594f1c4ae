/*
 * Floating name labels for other avatars, placed on the HUD panel. Each LateUpdate walks
 * PlayerAvatar.All and skips null, unspawned, local, dead and remote-hidden avatars. Every avatar
 * that remains gets a Plate: a pooled Label in an absolute layer that OnBind creates over the
 * document root. Range, facing, a throttled occlusion ray (for non-teammates only) and distance
 * fade decide whether the label shows and where. m_Seen records the avatars handled this frame so
 * ReleaseStale can return every other plate's label to the pool. Nothing happens until OnBind has
 * created the layer.
 */
using System.Collections.Generic;
using QuasaVik.Client.CameraControl;
using QuasaVik.Client.UI;
using QuasaVik.Gameplay.Match;
using QuasaVik.Gameplay.Player;
using Unity.Collections;
using UnityEngine;
using UnityEngine.UIElements;


#nullable enable

namespace QuasaVik.Client.Presentation
{
    /// <summary>
    /// Floating name labels for other living avatars on the HUD document, projected through
    /// the active camera (explicit target, else the active <see cref="ThirdPersonCameraRig"/>'s
    /// camera, else <c>Camera.main</c>). Labels are pooled and positioned each LateUpdate from
    /// render-interpolated positions; nothing here drives gameplay.
    ///
    /// Teammates get their own colour and USS class, a longer visibility distance, no
    /// occlusion raycast, and a " (disconnected)" suffix while their status is disconnected.
    /// Bots carry a "BOT · " prefix.
    /// </summary>
    [DefaultExecutionOrder(200)]
    public sealed class NameplateOverlay : UiDocumentView
    {
        /// <summary>Visibility distance of third-party labels.</summary>
        public const float DefaultMaxDistance = 30f;

        /// <summary>Teammate labels stay visible much farther.</summary>
        public const float DefaultTeammateMaxDistance = 120f;

        /// <summary>USS state class for teammate plates.</summary>
        public const string TeammateClass = "nameplate--teammate";

        /// <summary>Default height of the label anchor above the avatar's feet.</summary>
        public const float DefaultHeadHeight = 2.1f;

        /// <summary>
        /// Every new label starts in the enemy colour (see CreateLabel). SetTeammate writes it back
        /// when an avatar stops counting as a teammate.
        /// </summary>
        private static readonly Color s_EnemyColor = new Color(1f, 1f, 1f, 0.95f);
        private static readonly Color s_TeammateColor = new Color(0.45f, 0.85f, 1f, 0.98f);

        /// <summary>Per-avatar label state; Name doubles as the dedupe key for the text rebuild.</summary>
        private sealed class Plate
        {
            /// <summary>
            /// Cached inputs of the last text build; UpdateText compares against them and skips the
            /// rebuild when nothing changed.
            /// </summary>
            public FixedString32Bytes Name;
            public bool HasText;
            public bool Disconnected;
            public bool IsBot;
            public bool Teammate;
            /// <summary>
            /// False on a fresh plate, so the first SetTeammate call always writes the class and
            /// colour, even for a non-teammate.
            /// </summary>
            public bool TeammateApplied;
            public bool Visible;
            public bool Occluded;
            /// <summary>
            /// Starts at 0, so the first frame a non-teammate is in range casts a ray at once.
            /// </summary>
            public float NextOcclusionCheck;
            public float Opacity;

            public Plate(Label label)
            {
                Label = label;
                // No computed opacity lies outside [0, 1], so -1 always differs by more than 0.01
                // and the first in-range frame writes the style.
                Opacity = -1f;
            }

            public Label Label { get; }
        }

        /// <summary>Visibility distance; labels fade out past the fade start fraction of it.</summary>
        public float MaxDistance => maxDistance;

        /// <summary>Visibility distance for teammate plates (no occlusion check).</summary>
        public float TeammateMaxDistance => teammateMaxDistance;

        [SerializeField]
        [Min(1f)]
        private float maxDistance = DefaultMaxDistance;

        [SerializeField]
        [Min(1f)]
        [Tooltip("Visibility distance of a teammate's label (no occlusion check).")]
        private float teammateMaxDistance = DefaultTeammateMaxDistance;

        [SerializeField]
        [Tooltip("Height of the label anchor above the avatar's feet.")]
        private float headHeight = DefaultHeadHeight;

        [SerializeField]
        [Min(0.02f)]
        [Tooltip("Seconds between occlusion raycasts per avatar.")]
        private float occlusionCheckInterval = 0.2f;

        /// <summary>
        /// Excludes only layer 2, Unity's built-in Ignore Raycast layer.
        /// </summary>
        [SerializeField]
        [Tooltip("Layers that hide a nameplate when they block the line of sight.")]
        private LayerMask occlusionMask = ~(1 << 2);

        /// <summary>
        /// Example: with the default 30 m and 0.75, fading starts at 22.5 m.
        /// </summary>
        [SerializeField]
        [Range(0.1f, 1f)]
        [Tooltip("Fraction of the max distance where labels start fading out.")]
        private float fadeStartFraction = 0.75f;

        [SerializeField]
        [Tooltip("Camera used for projection. Defaults to the active camera rig's camera, then Camera.main.")]
        private Camera? targetCamera;

        /// <summary>
        /// Plates live here while their avatar is listed, shown or not. Released labels go to
        /// m_Pool and stay children of the layer.
        /// </summary>
        private readonly Dictionary<PlayerAvatar, Plate> m_Plates = new Dictionary<PlayerAvatar, Plate>();
        private readonly Stack<Label> m_Pool = new Stack<Label>();
        private readonly HashSet<PlayerAvatar> m_Seen = new HashSet<PlayerAvatar>();
        /// <summary>
        /// Scratch list: Release removes dictionary entries, which cannot happen while m_Plates is
        /// being enumerated.
        /// </summary>
        private readonly List<PlayerAvatar> m_Stale = new List<PlayerAvatar>();
        /// <summary>
        /// Hit buffer of 8 handed to every occlusion test, so the tests allocate no array per call.
        /// </summary>
        private readonly RaycastHit[] m_Hits = new RaycastHit[8];
        private VisualElement? m_Layer;
        /// <summary>
        /// Grows without reset; only its value modulo 8 is used, to stagger checks.
        /// </summary>
        private int m_CheckCounter;

        /// <summary>
        /// The root ignores picking and the full-size layer ignores picking, so the labels never
        /// take pointer input from the HUD. Clearing the maps drops any plates and labels from an
        /// earlier bind instead of reusing them.
        /// </summary>
        protected override void OnBind(VisualElement root)
        {
            root.pickingMode = PickingMode.Ignore;
            m_Layer = new VisualElement { name = "nameplate-layer", pickingMode = PickingMode.Ignore };
            m_Layer.style.position = Position.Absolute;
            m_Layer.style.left = 0;
            m_Layer.style.top = 0;
            m_Layer.style.right = 0;
            m_Layer.style.bottom = 0;
            root.Add(m_Layer);
            m_Plates.Clear();
            m_Pool.Clear();
        }

        protected override void OnUnbind()
        {
            // Removing the layer takes every label, pooled or live, out of the panel with it.
            m_Layer?.RemoveFromHierarchy();
            m_Layer = null;
            m_Plates.Clear();
            m_Pool.Clear();
        }

        protected override void Refresh()
        {
            // Plates are updated in LateUpdate.
        }

        private void LateUpdate()
        {
            if (!IsBound || m_Layer == null)
            {
                return;
            }
            var camera = ResolveCamera();
            var panel = m_Layer.panel;
            // With no usable camera or panel, or on a server-only or disconnected instance, every
            // plate goes back to the pool so no label stays frozen on screen.
            if (camera == null || panel == null || ClientContext.IsServerOnly || !ClientContext.IsClientConnected)
            {
                ReleaseAll();
                return;
            }
            var cameraTransform = camera.transform;
            var cameraPosition = cameraTransform.position;
            var cameraForward = cameraTransform.forward;
            var unscaled = Time.unscaledTime;
            var localAvatar = PlayerAvatar.Local;
            m_Seen.Clear();
            var avatars = PlayerAvatar.All;
            for (var i = 0; i < avatars.Count; i++)
            {
                var avatar = avatars[i];
                if (avatar == null || !avatar.IsSpawned || avatar == localAvatar || !avatar.IsAlive.Value || avatar.IsRemoteHidden)
                {
                    // A nameplate never shows an avatar that is itself hidden.
                    continue;
                }
                m_Seen.Add(avatar);
                var plate = GetOrCreatePlate(avatar);
                // Team membership is read every frame, so a change of team restyles the plate
                // through SetTeammate.
                var teammate = LocalTeam.IsTeammate(avatar.NetworkObjectId);
                SetTeammate(plate, teammate);
                var maxDistance = teammate ? teammateMaxDistance : this.maxDistance;
                var fadeStart = maxDistance * fadeStartFraction;
                var labelWorld = avatar.RenderPosition + Vector3.up * headHeight;
                var delta = labelWorld - cameraPosition;
                var distance = delta.magnitude;
                // The dot-product test keeps only anchors in front of the camera, so a point
                // behind it never gets a label.
                var inRange = distance <= maxDistance && Vector3.Dot(delta, cameraForward) > 0f;
                if (teammate)
                {
                    // Teammates are always useful, even behind walls: skip the occlusion ray.
                    plate.Occluded = false;
                }
                else if (inRange)
                {
                    // A non-teammate that is out of range casts no ray and keeps its last Occluded
                    // value.
                    if (unscaled >= plate.NextOcclusionCheck)
                    {
                        plate.Occluded = AvatarPhysics.IsSegmentBlocked(
                            cameraPosition, labelWorld, occlusionMask, m_Hits);
                        // Stagger checks across the interval so many avatars do not spike one frame.
                        plate.NextOcclusionCheck = unscaled + occlusionCheckInterval
                            * (0.75f + 0.5f * (m_CheckCounter++ % 8 / 8f));
                    }
                    // Between checks the cached result decides, so a label can show or hide up to
                    // one interval late.
                    inRange = !plate.Occluded;
                }
                if (inRange)
                {
                    UpdateText(plate, avatar, teammate && IsTeammateDisconnected(avatar.NetworkObjectId));
                    var screen = RuntimePanelUtils.CameraTransformWorldToPanel(panel, labelWorld, camera);
                    plate.Label.style.left = screen.x;
                    plate.Label.style.top = screen.y;
                    // Example: max 30, fade start 22.5, distance 26.25 gives (30 − 26.25) / 7.5 =
                    // 0.5. The 0.01 floor stops a division by zero when fadeStartFraction is 1.
                    var opacity = distance <= fadeStart
                        ? 1f
                        : Mathf.Clamp01((maxDistance - distance) / Mathf.Max(0.01f, maxDistance - fadeStart));
                    // Changes of 0.01 or less do not rewrite the inline style.
                    if (Mathf.Abs(plate.Opacity - opacity) > 0.01f)
                    {
                        plate.Opacity = opacity;
                        plate.Label.style.opacity = opacity;
                    }
                }
                // An out-of-range plate is only hidden, not released, so its cached text and
                // styling survive until it comes back into range.
                SetPlateVisible(plate, inRange);
            }
            ReleaseStale();
        }

        /// <summary>
        /// Order of choice: an explicitly set camera that is active, then the rig's camera, then
        /// Camera.main. A null result makes LateUpdate release every plate.
        /// </summary>
        private Camera? ResolveCamera()
        {
            if (targetCamera != null && targetCamera.isActiveAndEnabled)
            {
                return targetCamera;
            }
            var rig = ThirdPersonCameraRig.Active;
            if (rig != null && rig.Camera != null && rig.Camera.isActiveAndEnabled)
            {
                return rig.Camera;
            }
            return Camera.main;
        }

        private Plate GetOrCreatePlate(PlayerAvatar avatar)
        {
            if (m_Plates.TryGetValue(avatar, out var plate))
            {
                return plate;
            }
            var label = m_Pool.Count > 0 ? m_Pool.Pop() : CreateLabel();
            // A pooled label is already a child of the layer. A new label has no parent and must
            // be added.
            if (label.parent != m_Layer)
            {
                m_Layer!.Add(label);
            }
            // A fresh Plate per owner resets all cached flags, so a reused label is fully restyled
            // and gets new text for its new avatar.
            plate = new Plate(label);
            m_Plates.Add(avatar, plate);
            return plate;
        }

        /// <summary>
        /// Example: a bot named X whose teammate status is disconnected is shown as "BOT · X
        /// (disconnected)". Only a change in name, bot flag or disconnect state rebuilds the
        /// string.
        /// </summary>
        private static void UpdateText(Plate plate, PlayerAvatar avatar, bool disconnected)
        {
            var name = avatar.DisplayName.Value;
            var bot = avatar.IsBot.Value;
            if (plate.HasText && plate.Name.Equals(name) && plate.Disconnected == disconnected
                && plate.IsBot == bot)
            {
                return;
            }
            plate.HasText = true;
            plate.Name = name;
            plate.Disconnected = disconnected;
            plate.IsBot = bot;
            string text = bot ? "BOT · " + name.ToString() : name.ToString();
            plate.Label.text = disconnected ? text + " (disconnected)" : text;
        }

        /// <summary>
        /// The avatar is matched to the first team member with the same avatar object id. That
        /// member's client id is then looked up in the status list. An avatar that matches no
        /// member counts as connected.
        /// </summary>
        private static bool IsTeammateDisconnected(ulong avatarNetworkObjectId)
        {
            var members = LocalTeam.Members;
            for (var i = 0; i < members.Count; i++)
            {
                if (members[i].avatarObjectId != avatarNetworkObjectId)
                {
                    continue;
                }
                var clientId = members[i].clientId;
                var statuses = LocalTeam.Status;
                for (var s = 0; s < statuses.Count; s++)
                {
                    if (statuses[s].clientId == clientId)
                    {
                        return statuses[s].disconnected;
                    }
                }
                return false; // member without a status mirror: treat as connected
            }
            return false;
        }

        private static void SetTeammate(Plate plate, bool teammate)
        {
            // Class and colour are written only on the first call or when the teammate flag flips.
            if (plate.TeammateApplied && plate.Teammate == teammate)
            {
                return;
            }
            plate.TeammateApplied = true;
            plate.Teammate = teammate;
            // The USS state class carries the teammate styling; the colour is set inline.
            plate.Label.EnableInClassList(TeammateClass, teammate);
            plate.Label.style.color = teammate ? s_TeammateColor : s_EnemyColor;
        }

        private static void SetPlateVisible(Plate plate, bool visible)
        {
            // The cached flag avoids calling UiElements.SetVisible every frame.
            if (plate.Visible == visible)
            {
                return;
            }
            plate.Visible = visible;
            UiElements.SetVisible(plate.Label, visible);
        }

        private void ReleaseStale()
        {
            // Every avatar in m_Seen received a plate this frame, so equal counts mean no key is
            // stale.
            if (m_Plates.Count == m_Seen.Count)
            {
                return;
            }
            m_Stale.Clear();
            foreach (var kvp in m_Plates)
            {
                // A destroyed avatar compares equal to null under Unity's equality and is released
                // here.
                if (kvp.Key == null || !m_Seen.Contains(kvp.Key))
                {
                    m_Stale.Add(kvp.Key);
                }
            }
            for (var i = 0; i < m_Stale.Count; i++)
            {
                Release(m_Stale[i]);
            }
        }

        private void ReleaseAll()
        {
            if (m_Plates.Count == 0)
            {
                return;
            }
            // Keys are copied first because Release modifies m_Plates.
            m_Stale.Clear();
            m_Stale.AddRange(m_Plates.Keys);
            for (var i = 0; i < m_Stale.Count; i++)
            {
                Release(m_Stale[i]);
            }
        }

        /// <summary>
        /// The label is hidden and pooled but stays in the layer. An unknown key is ignored.
        /// </summary>
        private void Release(PlayerAvatar key)
        {
            if (!m_Plates.TryGetValue(key, out var plate))
            {
                return;
            }
            m_Plates.Remove(key);
            UiElements.SetVisible(plate.Label, false);
            m_Pool.Push(plate.Label);
        }

        private static Label CreateLabel()
        {
            var label = new Label { pickingMode = PickingMode.Ignore };
            // Anchored at its bottom centre above the head; starts hidden.
            var style = label.style;
            style.position = Position.Absolute;
            // Shifting by −50% width and −100% height puts the label's bottom centre on the
            // projected head point.
            style.translate = new Translate(Length.Percent(-50f), Length.Percent(-100f));
            style.color = s_EnemyColor;
            style.fontSize = 16;
            style.unityFontStyleAndWeight = FontStyle.Bold;
            style.unityTextAlign = TextAnchor.MiddleCenter;
            style.unityTextOutlineColor = new Color(0f, 0f, 0f, 0.85f);
            style.unityTextOutlineWidth = 0.6f;
            style.backgroundColor = new Color(0.05f, 0.06f, 0.08f, 0.45f);
            style.paddingLeft = 6;
            style.paddingRight = 6;
            style.paddingTop = 1;
            style.paddingBottom = 1;
            style.borderTopLeftRadius = 4;
            style.borderTopRightRadius = 4;
            style.borderBottomLeftRadius = 4;
            style.borderBottomRightRadius = 4;
            style.whiteSpace = WhiteSpace.NoWrap;
            // Labels start hidden; SetPlateVisible shows them when in range.
            style.display = DisplayStyle.None;
            return label;
        }
    }
}
