using System.Collections.Generic;
using System.Globalization;
using QuasaVik.Core;
using QuasaVik.Networking;
using UnityEngine;

namespace QuasaVik.Client.Presentation
{
    /// <summary>
    /// Optional fill light for characters, development builds only.
    ///
    /// The light is pitched down and follows the active camera's yaw with a fixed offset, so the
    /// sides of characters and props facing the camera receive some light. It lights only
    /// renderers that carry its rendering layer bit (see <see cref="Tag"/>), casts no shadows,
    /// and nothing on a release build can turn it on.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Light))]
    [DefaultExecutionOrder(110)] // after the camera rig has updated its yaw
    public sealed class CharacterFill : MonoBehaviour
    {
        /// <summary>Rendering layer bit shared by the fill light and the renderers it lights.</summary>
        public const uint LayerBit = 2u;

        /// <summary>
        /// Opt-in only: -devFillLight=0.15. Zero, absent, malformed and negative all mean off.
        /// </summary>
        public const string KeyDevFillLight = "devFillLight";

        /// <summary>Zero is off.</summary>
        public const float DefaultIntensity = 0f;

        /// <summary>Upper bound for the fill intensity.</summary>
        public const float MaxIntensity = 0.35f;

        /// <summary>Downward pitch of the fill light, in degrees.</summary>
        public const float Pitch = 30f;

        /// <summary>How far the light's yaw sits ahead of the camera yaw, in degrees.</summary>
        public const float YawOffset = 25f;

        /// <summary>Structured-log category.</summary>
        private const string LogCategory = "Render";

        /// <summary>Fill color.</summary>
        public static readonly Color Colour = new Color(0.86f, 0.91f, 1f);

        /// <summary>Reused buffer for <see cref="Tag"/>.</summary>
        private static readonly List<Renderer> s_Renderers = new List<Renderer>();

        private Light m_Light;

        private void Awake()
        {
            m_Light = GetComponent<Light>();

            // On headless or dedicated-server processes the component switches itself off before
            // reading any launch argument, so LateUpdate never runs there.
            if (!ClientContext.ShouldPresent)
            {
                enabled = false;
                return;
            }

            // In a release build IntensityFrom always returns zero, whatever the launch line says.
            float intensity = IntensityFrom(LaunchArguments.Current, Debug.isDebugBuild);
            // The negated comparison also treats NaN as off, because NaN > 0 is false.
            if (m_Light == null || !(intensity > 0f))
            {
                // The Light is switched off as well, so a scene that ships it enabled draws no
                // fill unless the argument opts in.
                if (m_Light != null) m_Light.enabled = false;
                enabled = false;
                return;
            }

            // Awake sets only intensity and enabled. Type, colour, shadows and layer mask come
            // from the scene or from ConfigureLight.
            m_Light.intensity = intensity;
            m_Light.enabled = true;
            GqLog.Info(LogCategory, "Character fill on intensity=" + intensity.ToString("0.###", CultureInfo.InvariantCulture)
                                    + " (-" + KeyDevFillLight + ", development build)");
        }

        private void LateUpdate()
        {
            // The fill follows the camera's yaw and steers ahead of it.
            CameraControl.ThirdPersonCameraRig rig = CameraControl.ThirdPersonCameraRig.Active;
            if (rig == null) return; // no camera yet; keep the current aim
            // Roll is always zero. For example, a camera yaw of 90 gives a light aimed 30 degrees
            // down at yaw 115.
            transform.rotation = Quaternion.Euler(Pitch, rig.Yaw + YawOffset, 0f);
        }

        /// <summary>
        /// Intensity for a launch line; zero on anything but a well-formed positive number in
        /// a development build.
        /// </summary>
        public static float IntensityFrom(LaunchArguments args, bool development)
        {
            // An absent key and a malformed value both fall through to the default.
            if (!development || args == null || !args.HasKey(KeyDevFillLight)
                || !args.TryGetFloat(KeyDevFillLight, out float value))
            {
                return DefaultIntensity;
            }
            // The lower bound is zero, so negatives become zero and 0.5 becomes 0.35. A NaN passes
            // through here, and Awake's negated comparison then turns the light off.
            return Mathf.Clamp(value, DefaultIntensity, MaxIntensity);
        }

        /// <summary>
        /// Configures a fill light: a directional light on the fill layer, without shadows.
        /// </summary>
        /// <param name="light">The light to set; no-op when null.</param>
        /// <param name="intensity">Light intensity; zero disables the light outright.</param>
        public static void ConfigureLight(Light light, float intensity)
        {
            if (light == null) return;
            // Negatives and NaN fail the comparison and become zero, so the light ends up
            // disabled.
            float clamped = intensity > 0f ? Mathf.Min(intensity, MaxIntensity) : 0f;

            light.type = LightType.Directional;
            light.color = Colour;
            light.shadows = LightShadows.None;
            // This replaces the whole mask, so the light serves only the fill layer, the same bit
            // that Tag adds to renderers.
            light.renderingLayerMask = (int)LayerBit;
            light.intensity = clamped;
            light.enabled = clamped > 0f;
        }

        /// <summary>
        /// Flags every renderer under root to receive the fill, adding the bit without
        /// disturbing its other rendering layers.
        /// </summary>
        /// <param name="root">Spawned instance whose subtree gets tagged; no-op when null.</param>
        public static void Tag(GameObject root)
        {
            if (root == null) return;
            // includeInactive is true, so renderers on disabled children get the bit before they
            // activate. The shared static buffer means calls must not overlap or nest.
            root.GetComponentsInChildren(true, s_Renderers);
            for (int i = 0; i < s_Renderers.Count; i++)
            {
                Renderer renderer = s_Renderers[i];
                uint layers = renderer.renderingLayerMask;
                // OR only adds the bit and keeps every other layer. The write is skipped when the
                // bit is already set.
                if ((layers & LayerBit) == 0u)
                {
                    renderer.renderingLayerMask = layers | LayerBit;
                }
            }
            // Cleared so the static list holds no renderer references between calls.
            s_Renderers.Clear();
        }
    }
}
