using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace QuasaVik.Client.Presentation
{
    /// <summary>Builds the scene's ambient probe from its trilight colours: the value read along the up axis is the sky
    /// colour, along the down axis the ground colour and at the horizon the equator colour, scaled by
    /// <c>RenderSettings.ambientIntensity</c>.  Calibrated against the SH basis itself.</summary>
    public static class TrilightAmbientProbe
    {
        /// <summary>Reapplies the probe whenever a scene loads.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            if (!ClientContext.ShouldPresent) return;
            // Unsubscribing first means that running this more than once never leaves two
            // handlers.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // An additive load that is not the active scene does not change the lighting, so the
            // probe is rebuilt only for a single load or the active scene.
            if (mode == LoadSceneMode.Single || scene == SceneManager.GetActiveScene()) Apply();
        }

        /// <summary>Rebuilds the ambient probe from the trilight colours; <c>false</c> when the scene's ambient mode is not
        /// a trilight, leaving the probe untouched.</summary>
        public static bool Apply()
        {
            // Gradient and skybox ambient modes are left to Unity.
            if (RenderSettings.ambientMode != AmbientMode.Trilight) return false;

            // In a linear project the colours are converted to linear before they enter the probe.
            bool linear = QualitySettings.activeColorSpace == ColorSpace.Linear;
            RenderSettings.ambientProbe = Build(ToShading(RenderSettings.ambientSkyColor, linear),
                                                ToShading(RenderSettings.ambientEquatorColor, linear),
                                                ToShading(RenderSettings.ambientGroundColor, linear),
                                                RenderSettings.ambientIntensity);

            DefaultReflectionMode mode = RenderSettings.defaultReflectionMode;
            // Used only for the log line below; it does not affect the probe.
            Texture reflection = mode == DefaultReflectionMode.Custom ? RenderSettings.customReflectionTexture : ReflectionProbe.defaultTexture;
            bool hasReflection = reflection != null;
            QuasaVik.Core.GqLog.Info("Render", string.Format(CultureInfo.InvariantCulture,
                "Ambient probe from trilight scene={0} intensity={1:0.00} reflection={2} cube={3} size={4} mips={5}",
                SceneManager.GetActiveScene().name, RenderSettings.ambientIntensity, mode,
                hasReflection ? reflection.name : "none", hasReflection ? reflection.width : 0, hasReflection ? reflection.mipmapCount : 0));
            return true;
        }

        /// <summary>Constructs the probe for a trilight's three colours: a constant term plus one directional light up and
        /// one down, weighted so the probe reads the sky colour straight up, the ground colour straight down and the equator
        /// colour at the horizon.</summary>
        public static SphericalHarmonicsL2 Build(Color sky, Color equator, Color ground, float intensity)
        {
            // The constants come from evaluating Unity's own SH basis, so the solve matches
            // whatever normalisation AddAmbientLight and AddDirectionalLight apply.
            Calibrate();
            float scale = Mathf.Max(0f, intensity);
            Color s = sky * scale, e = equator * scale, g = ground * scale;

            // The sky-minus-ground difference can only come from the odd term, so dividing by the
            // pole-minus-opposite response gives its weight.
            Color odd = (s - g) / (s_Pole - s_Opposite);
            // The even part must reproduce the difference between the poles and the horizon. When
            // the horizon response is 0 this is the usual sky + ground − 2·equator.
            Color even = (s + g - 2f * e) / (s_Pole + s_Opposite - 2f * s_Horizon);
            Color up = (even + odd) * 0.5f;
            Color down = (even - odd) * 0.5f;
            // Chosen so that the value at the horizon comes out exactly as the equator colour.
            Color constant = e - even * s_Horizon;

            var sh = new SphericalHarmonicsL2();
            sh.AddAmbientLight(constant / s_Constant);
            sh.AddDirectionalLight(Vector3.up, up, 1f);
            sh.AddDirectionalLight(Vector3.down, down, 1f);
            return sh;
        }

        /// <summary>Reads the probe along a direction.</summary>
        public static Color Evaluate(SphericalHarmonicsL2 sh, Vector3 direction)
        {
            // The shared one-slot arrays avoid allocating on each call, which means calls must all
            // come from a single thread.
            s_Directions[0] = direction.normalized;
            sh.Evaluate(s_Directions, s_Results);
            return s_Results[0];
        }

        private static void Calibrate()
        {
            if (s_Calibrated) return;
            var constant = new SphericalHarmonicsL2();
            constant.AddAmbientLight(Color.white);
            s_Constant = Evaluate(constant, Vector3.up).r;

            var odd = new SphericalHarmonicsL2();
            odd.AddDirectionalLight(Vector3.up, Color.white, 1f);
            s_Pole = Evaluate(odd, Vector3.up).r;
            s_Opposite = Evaluate(odd, Vector3.down).r;
            s_Horizon = Evaluate(odd, Vector3.right).r;
            s_Calibrated = true;
        }

        private static Color ToShading(Color c, bool linear)
        {
            return linear ? c.linear : c;
        }

        private static readonly Vector3[] s_Directions = new Vector3[1];
        private static readonly Color[] s_Results = new Color[1];
        private static bool s_Calibrated;
        private static float s_Constant, s_Pole, s_Opposite, s_Horizon;
    }
}
