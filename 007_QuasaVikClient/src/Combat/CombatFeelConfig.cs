/*
 * Holds the combat layer's clips, particle prefabs and feel timings as a menu-created
 * ScriptableObject asset. CombatFeedback reads the hit stop and flash timings from it and pools
 * its impact burst and provisional spark prefabs. With no config assigned, CombatFeedback creates
 * a fresh instance, so the field defaults below become the live values. Clip turns a CombatSound
 * into one of the clip fields.
 */
using UnityEngine;

namespace QuasaVik.Client.Combat
{
    /// <summary>
    /// Feel timings plus the generated sound/particle assets of the combat layer. Null entries
    /// degrade gracefully, so an unwired asset just plays fewer cues.
    /// </summary>
    [CreateAssetMenu(menuName = "QuasaVik/Combat Feel Config", fileName = "CombatFeelConfig")]
    public sealed class CombatFeelConfig : ScriptableObject
    {
        [Header("Sounds")]
        public AudioClip swingLight;
        public AudioClip swingHeavy;
        public AudioClip impactFlesh;
        public AudioClip impactBlock;
        public AudioClip provisionalTick;
        public AudioClip bowDraw;
        public AudioClip bowRelease;
        public AudioClip arrowHit;
        public AudioClip eat;
        public AudioClip fireLoop;
        /// <summary>
        /// CombatFeedback instantiates eight impactBurst copies and six provisionalSpark copies and
        /// takes the ParticleSystem from each copy's root object. A null prefab leaves that pool
        /// empty, so no particles play for it.
        /// </summary>
        [Header("Particles")]
        [Tooltip("Confirmed hit burst.")]
        public GameObject impactBurst;
        [Tooltip("Small spark of a provisional hit on the click frame.")]
        public GameObject provisionalSpark;
        [Tooltip("Looping fire of a fire area (scaled to its radius).")]
        public GameObject fireLoopVfx;
        [Header("World particles (pooled by WorldVfx)")]
        [Tooltip("Puff, rising motes and a flash at an eliminated avatar's chest (DeathPresenter).")]
        public GameObject deathBurst;
        [Tooltip("Motes and a soft glow rising from an opening chest's lid gap, tinted per chest tier.")]
        public GameObject chestSparkle;
        [Tooltip("Small pop where a world item was picked up.")]
        public GameObject collectPop;
        [Tooltip("Ground dust of landings, sprint starts and sprint footfalls (emitted by script at each point).")]
        public GameObject dustPuff;

        /// <summary>
        /// Each listed CombatSound maps to the field of the same name. Any other value returns
        /// null, just as an unassigned field does.
        /// </summary>
        public AudioClip Clip(CombatSound sound) => sound switch
        {
            CombatSound.SwingLight => swingLight,
            CombatSound.SwingHeavy => swingHeavy,
            CombatSound.ImpactFlesh => impactFlesh,
            CombatSound.ImpactBlock => impactBlock,
            CombatSound.ProvisionalTick => provisionalTick,
            CombatSound.BowDraw => bowDraw,
            CombatSound.BowRelease => bowRelease,
            CombatSound.ArrowHit => arrowHit,
            CombatSound.Eat => eat,
            CombatSound.FireLoop => fireLoop,
            _ => null
        };

        [Header("Feel")]
        [Min(0f), Tooltip("Hit stop of a confirmed hit (seconds, × the hit stop setting).")]
        public float hitStopSeconds = 0.045f;
        /// <summary>
        /// CombatFeedback multiplies the chosen stop by the hit stop setting. At scale 1, a sprint
        /// hit freezes both animators for 0.06 s instead of 0.045 s, and a product of zero or less
        /// skips the stop.
        /// </summary>
        [Min(0f), Tooltip("Hit stop of a confirmed sprint-hit (seconds, × the hit stop setting).")]
        public float sprintHitStopSeconds = 0.06f;
        /// <summary>
        /// The tint fades quadratically over this span, so halfway through, a strength of 0.5 gives
        /// a quarter of the tint. A value of zero or less disables the flash.
        /// </summary>
        [Min(0f), Tooltip("Hit flash pulse on a character that takes a hit (seconds).")]
        public float hitFlashSeconds = 0.08f;
        [Tooltip("Camera kick of a confirmed hit (degrees: pitch, yaw, roll; × the camera kick setting). Yaw and roll get a random sign.")]
        public Vector3 hitKick = new Vector3(-1.1f, 0.5f, 0.7f);
        [Tooltip("Camera flinch when taking damage (degrees: per-axis peak of a normal hit along that axis, the view snapping away from the source; light hits half, heavy hits double; random signs when the damage has no direction; × the screen shake setting).")]
        public Vector3 damageShake = new Vector3(1.2f, 0.9f, 1.4f);
        [Min(0f), Tooltip("Pitch jitter of every sound (fraction, ±).")]
        public float pitchJitter = 0.05f;
    }
}
