/*
 * Draws floating damage labels over the HUD layer for world positions, and positions them every
 * frame after most other scripts. Show claims a slot from DamageNumberPool and sets up the label
 * with the same index. LateUpdate asks the pool whether each slot is still alive, then projects
 * its world position into panel space to place the label. The 16 labels are built lazily the first
 * time a number is shown on a given HudLayer. They are torn down when HudLayer changes or is
 * cleared, and the pool is emptied with them.
 */
using QuasaVik.Client.CameraControl;
using QuasaVik.Client.Settings;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuasaVik.Client.Combat
{
    /// <summary>Floating labels anchored to damaged world positions on the HUD layer.</summary>
    [DefaultExecutionOrder(210)]
    public sealed class DamageNumberOverlay : MonoBehaviour
    {
        public const string NumberClass = "damage-number";
        public const string LargeClass = "damage-number--large";
        public const float RisePixels = 70f;
        /// <summary>
        /// Damage values below this are cached as formatted strings once each, so frequent small
        /// values do not create a new string every hit.
        /// </summary>
        private const int TextCacheSize = 2000;

        private static readonly string[] s_Text = new string[TextCacheSize];

        private readonly DamageNumberPool m_Pool = new();
        /// <summary>
        /// Each label index matches a pool slot index, and the pool's Tick and Get are called with
        /// these same indices.
        /// </summary>
        private readonly Label[] m_Labels = new Label[16];
        private VisualElement _boundLayer;
        private int _spawned;

        /// <summary>The element damage numbers attach to — the battle HUD's overlay layer.</summary>
        public static VisualElement HudLayer { get; set; }

        /// <summary>Clears the layer when the runtime subsystems reload, so no stale element is kept.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => HudLayer = null;

        public void Show(Vector3 world, ushort damageX10, bool large)
        {
            // A value of zero is never shown. Bind also builds the labels if HudLayer has changed
            // since the last call.
            if (!ClientSettings.Current.DamageNumbers || damageX10 == 0 || !Bind())
                return;
            // Cycles the horizontal offset through -28, -14, 0, 14 and 28 pixels, so numbers that
            // arrive together fan out instead of stacking.
            float offset = (_spawned++ % 5 - 2) * 14f;
            int slot = m_Pool.Spawn(Time.unscaledTime, world, damageX10, large, offset);
            var label = m_Labels[slot];
            label.text = Text(damageX10);
            label.EnableInClassList(LargeClass, large);
            // Stays invisible until the next LateUpdate gives it a position and an opacity, so it
            // never flashes at a stale location.
            label.style.opacity = 0;
            label.style.display = DisplayStyle.Flex;
        }

        public void Clear()
        {
            m_Pool.Clear();
            for (int i = 0; i < m_Labels.Length; i++)
                if (m_Labels[i] != null)
                    m_Labels[i].style.display = DisplayStyle.None;
        }

        private void OnDisable() => Clear();

        private void LateUpdate()
        {
            // If HudLayer was replaced or cleared, the old labels are removed. Nothing is drawn
            // until Show binds to the new layer.
            if (_boundLayer == null || _boundLayer != HudLayer)
            {
                if (_boundLayer != null)
                    Unbind();
                return;
            }
            var panel = _boundLayer.panel;
            var rig = ThirdPersonCameraRig.Active;
            Camera camera = rig != null ? rig.Camera : Camera.main;
            float now = Time.unscaledTime;
            for (int i = 0; i < m_Labels.Length; i++)
            {
                var label = m_Labels[i];
                // A slot that is no longer alive is hidden. The display style is written only when
                // it changes.
                if (!m_Pool.Tick(i, now))
                {
                    if (label.style.display.value != DisplayStyle.None)
                        label.style.display = DisplayStyle.None;
                    continue;
                }
                var entry = m_Pool.Get(i);
                // Points at or behind the camera plane would project to wrong screen positions, so
                // their labels are made transparent instead.
                if (camera == null || panel == null || Vector3.Dot(entry.World - camera.transform.position, camera.transform.forward) <= 0)
                {
                    label.style.opacity = 0;
                    continue;
                }
                DamageNumberPool.Evaluate(now - entry.Start, out float rise, out float opacity, out float scale);
                Vector2 at = RuntimePanelUtils.CameraTransformWorldToPanel(panel, entry.World, camera);
                label.style.left = at.x + entry.OffsetX;
                // Evaluate's rise is scaled by RisePixels and subtracted from top, because panel y
                // grows downward and the label must move up.
                label.style.top = at.y - rise * RisePixels;
                label.style.opacity = opacity;
                label.style.scale = new Scale(new Vector3(scale, scale, 1));
            }
        }

        private bool Bind()
        {
            var layer = HudLayer;
            if (layer == null)
                return false;
            if (layer == _boundLayer)
                return true;
            // Labels from any earlier layer are removed first, so at most one set of labels is
            // ever attached.
            Unbind();
            _boundLayer = layer;
            for (int i = 0; i < m_Labels.Length; i++)
            {
                var label = new Label { pickingMode = PickingMode.Ignore };
                label.AddToClassList(NumberClass);
                label.style.display = DisplayStyle.None;
                layer.Add(label);
                m_Labels[i] = label;
            }
            return true;
        }

        private void Unbind()
        {
            m_Pool.Clear();
            for (int i = 0; i < m_Labels.Length; i++)
            {
                m_Labels[i]?.RemoveFromHierarchy();
                m_Labels[i] = null;
            }
            _boundLayer = null;
        }

        private static string Text(ushort damageX10)
        {
            // Values of 2000 or more are formatted fresh on each call. Smaller values fill the
            // static cache on first use.
            if (damageX10 >= TextCacheSize)
                return DamageNumberPool.Format(damageX10);
            return s_Text[damageX10] ?? (s_Text[damageX10] = DamageNumberPool.Format(damageX10));
        }
    }
}
