using QuasaVik.Client.Audio;
using QuasaVik.Client.Presentation;
using QuasaVik.Core;
using QuasaVik.Core.Items;
using UnityEngine;

namespace QuasaVik.Client.Combat
{
    /// <summary>
    /// Per-run wiring of the combat feel layer: creates one child GameObject holding the combat
    /// audio, the feedback effects, the projectile presenter and the damage number overlay, all
    /// fed from the feel config. Disabled where the client does not present.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CombatPresentation : MonoBehaviour
    {
        [SerializeField, Tooltip("Generated sounds, particle prefabs and feel timings.")] private CombatFeelConfig feelConfig;
        [SerializeField, Tooltip("Item catalogue: projectile visuals and fire areas.")] private ItemDatabase itemDatabase;

        /// <summary>The active client feel layer.</summary>
        public static CombatPresentation Active { get; private set; }

        public CombatFeelConfig Config => feelConfig;
        public CombatAudio Audio { get; private set; }
        public CombatFeedback Feedback { get; private set; }
        public ProjectilePresenter Projectiles { get; private set; }

        /// <summary>Floating damage numbers above struck players.</summary>
        public DamageNumberOverlay DamageNumbers { get; private set; }

        /// <summary>
        /// Statics survive domain-reload-free play mode, so Active is reset before each run.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Active = null;

        private void Awake()
        {
            // On clients that do not present nothing is created, so Audio stays null and OnEnable
            // never sets Active.
            if (!ClientContext.ShouldPresent) { enabled = false; return; }
            var root = new GameObject("CombatFeel");
            root.transform.SetParent(transform, false);
            Audio = root.AddComponent<CombatAudio>();
            Audio.Initialize(feelConfig);
            // Audio is created before Feedback and the projectile presenter, which receive it in
            // Initialize.
            Feedback = root.AddComponent<CombatFeedback>();
            Feedback.Initialize(feelConfig, Audio);
            Projectiles = root.AddComponent<ProjectilePresenter>();
            Projectiles.Initialize(itemDatabase, feelConfig, Audio);
            DamageNumbers = root.AddComponent<DamageNumberOverlay>();
            GqLog.Info("Combat", "Feel layer ready config=" + (feelConfig != null ? feelConfig.name : "none"));
        }

        /// <summary>
        /// Active is set only after Awake succeeded, and it follows the most recently enabled
        /// instance.
        /// </summary>
        private void OnEnable() { if (ClientContext.ShouldPresent && Audio != null) Active = this; }
        /// <summary>
        /// Only the current Active clears itself, so disabling an older instance leaves a newer one
        /// in place.
        /// </summary>
        private void OnDisable() { if (Active == this) Active = null; }
    }
}
